/*
 * Builds an enveloped XML-DSig signature over the element that uri points to, adds a second signed
 * reference to a SigningTime object, and appends the resulting Signature element under a DSCKS
 * container in the same document. Sign sets up SignedXml with the certificate's private key and
 * X509 KeyInfo, then calls AddSigningTime so the time object is registered before the signature is
 * computed. It then picks the DSCKS child (NNT, NBan or NMua) from the flags and the signer name.
 * The document is changed in place and also returned as serialized text.
 */
using System;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
namespace ESignLibrary
{
    public static class SignatureHelper78
    {
        /// <summary>
        /// Serves both as the Signature Id when no signer is given and as the signer value that
        /// selects the NBan slot.
        /// </summary>
        const string defaultSigner = "seller";
        const string SigningTimeSuffix = "SigningTime";
        /// <summary>
        /// uri is used as the Reference URI as given; SignedXml resolves a value starting with '#'
        /// as a same-document Id and an empty string as the whole document.
        /// </summary>
        public static string Sign(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer, bool hasTKhaiOrDLTBao, bool hasDLBLai, bool hasDLCTu, bool hasTCCTTNhap)
        {
            SignedXml signedXml = new SignedXml(xmlDocument);
            // A null or empty signer gives Id "seller", while "buyer" gives Id "buyer", so a
            // seller and a buyer signature in one document keep distinct Ids.
            string signatureId = String.IsNullOrEmpty(signer) ? defaultSigner : signer;
            signedXml.Signature.Id = signatureId;
            signedXml.SigningKey = signingCertificate.PrivateKey;
            Reference reference = new Reference();
            reference.Uri = uri;
            // The enveloped transform removes the Signature being checked from the referenced
            // content, so inserting that signature does not change its own digest.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;
            // The signing time object and its reference must be added before ComputeSignature.
            AddSigningTime(xmlDocument, signedXml, signatureId);

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // A buyer signs after the seller, so an existing DSCKS (and its signer child) is reused.
            XmlElement xmlDSCKS = xmlDocument.SelectSingleNode("//DSCKS") as XmlElement;
            if (xmlDSCKS == null)
            {
                xmlDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlDSCKS);
            }

            string signerName;
            // The declaration flags take precedence over the signer: with either flag set the
            // signature goes to NNT even for "buyer". Otherwise a null, empty or "seller" signer
            // goes to NBan, and any other value, such as "buyer", goes to NMua.
            if (hasTKhaiOrDLTBao || hasTCCTTNhap)
                signerName = "NNT";
            else if (String.IsNullOrEmpty(signer) || signer == defaultSigner)
                signerName = "NBan";
            else
                signerName = "NMua";

            // An existing slot, such as an empty NNT already in the input, is reused rather than
            // duplicated.
            XmlNode xmlSigner = xmlDSCKS.SelectSingleNode(signerName);
            if (xmlSigner == null)
                xmlSigner = xmlDSCKS.AppendChild(xmlDocument.CreateElement(signerName));
            xmlSigner.AppendChild(xmlDigitalSignature);
            return xmlDocument.OuterXml;
        }
        /// <summary>
        /// Wraps a SignatureProperty that targets the Signature by Id in a ds:Object and references
        /// that object, so the signing time is covered by the signature value.
        /// </summary>
        private static void AddSigningTime(XmlDocument document, SignedXml signedXml, string signatureId)
        {
            XmlElement signatureProperties = document.CreateElement("SignatureProperties");

            XmlElement signatureProperty = document.CreateElement("SignatureProperty");
            signatureProperty.SetAttribute("Target", "#" + signatureId);
            signatureProperties.AppendChild(signatureProperty);

            XmlElement signingTime = document.CreateElement("SigningTime");
            // Local clock time with no offset, for example 2024-01-05T14:30:00.
            signingTime.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            signatureProperty.AppendChild(signingTime);

            DataObject dataObject = new DataObject();
            // The Id carries the Signature Id, so it stays unique when a second signer signs.
            dataObject.Id = signatureId + SigningTimeSuffix;
            // SelectNodes(".") returns a one-node list that holds signatureProperties itself,
            // which is the form DataObject.Data takes.
            dataObject.Data = signatureProperties.SelectNodes(".");

            signedXml.AddObject(dataObject);
            // For signer "buyer" this reference is "#buyerSigningTime".
            signedXml.AddReference(new Reference("#" + dataObject.Id));
        }
    }
}
