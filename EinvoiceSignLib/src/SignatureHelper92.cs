using System.Security.Cryptography.X509Certificates;
using System.Xml;
namespace ESignLibrary
{
    public static class SignatureHelper92
    {
        // A data92 invoice has the TTChung/NLap layout of data78, so it is signed the same way.
        public static string Sign92(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer)
        {
            return SignatureHelper78.Sign(signingCertificate, xmlDocument, uri, signer, false, false, false, false);
        }
    }
}
