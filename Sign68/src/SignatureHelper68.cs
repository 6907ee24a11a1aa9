/*
 * Creates an enveloped XML digital signature over a document, or the part of it that the given URI
 * points to, and embeds that signature back into the same document. Sign68 sets up a SignedXml
 * with one reference and the certificate as key info. Through AddProperties it adds an Object
 * holding the signing time and the certificate's identity, then computes the signature. The
 * Signature element goes under a new DSCKS element appended to the document root, inside a child
 * element chosen by the signer argument. The passed XmlDocument is changed in place and its
 * serialized text is returned.
 */
using System;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
namespace Sign68
{
    public static class SignatureHelper68
    {
        const string defaultSigner = "NBan";
        const string SignaturePropertiesId = "SignedProperties";
        /// <summary>
        /// A signer that is null, empty or "seller" maps to defaultSigner for both the Signature Id
        /// and the wrapper element. Any other value becomes the Id unchanged and selects the NMua
        /// wrapper, so signer "buyer" gives Id "buyer" under DSCKS/NMua.
        /// </summary>
        public static string Sign68(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer)
        {
            SignedXml signedXml = new SignedXml(xmlDocument);
            signedXml.Signature.Id = (!string.IsNullOrEmpty(signer) && signer != "seller") ? signer : defaultSigner;
            signedXml.SigningKey = signingCertificate.PrivateKey;
            Reference reference = new Reference();
            reference.Uri = uri;
            // The enveloped transform leaves the Signature element out of the referenced content
            // when digesting, which lets the signature sit inside the signed document.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);


            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;
            // This must run before ComputeSignature so that the added Object is part of the
            // Signature element returned by GetXml.
            AddProperties(xmlDocument, signedXml, signingCertificate);

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();
            XmlElement xmlDSCKS = xmlDocument.CreateElement("DSCKS");
            xmlDocument.DocumentElement.AppendChild(xmlDSCKS);

            if (String.IsNullOrEmpty(signer) || signer == "seller")
            {
                XmlElement xmlCt = xmlDocument.CreateElement(defaultSigner);
                xmlDSCKS.AppendChild(xmlCt);
                xmlCt.AppendChild(xmlDigitalSignature);
            }
            else
            {
                XmlElement xmlMua = xmlDocument.CreateElement("NMua");
                xmlDSCKS.AppendChild(xmlMua);
                xmlMua.AppendChild(xmlDigitalSignature);
            }
            return xmlDocument.OuterXml;
        }
        /// <summary>
        /// The document creates these elements but never inserts them into its tree, so they reach
        /// the output only through the DataObject.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate)
        {
            XmlElement xadesObject = document.CreateElement("Object");
            XmlElement xadesQualifyingProperties = document.CreateElement("QualifyingProperties");
            xadesQualifyingProperties.SetAttribute("Target", "#NBan");
            xadesObject.AppendChild(xadesQualifyingProperties);

            XmlElement xadesSignedProperties = document.CreateElement(SignaturePropertiesId);
            xadesSignedProperties.SetAttribute("Id", SignaturePropertiesId);

            xadesQualifyingProperties.AppendChild(xadesSignedProperties);

            XmlElement xadesSignedSignatureProperties = document.CreateElement("SignedSignatureProperties");
            xadesSignedProperties.AppendChild(xadesSignedSignatureProperties);

            XmlElement signingTime = document.CreateElement("SigningTime");
            // The time is UTC to whole seconds, with no fractional part and no offset suffix.
            signingTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            xadesSignedSignatureProperties.AppendChild(signingTime);

            XmlElement xadesSigningCertificate = document.CreateElement("SigningCertificate");
            xadesSignedSignatureProperties.AppendChild(xadesSigningCertificate);

            XmlElement xadesCert = document.CreateElement("Cert");
            xadesSigningCertificate.AppendChild(xadesCert);


            XmlElement xadesCertDigest = document.CreateElement("CertDigest");
            xadesCert.AppendChild(xadesCertDigest);


            XmlElement xmlSignDigestMethod = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            XmlAttribute xmlSignDigestMethodAttribute = document.CreateAttribute("Algorithm");
            xmlSignDigestMethodAttribute.InnerText = SignedXml.XmlDsigSHA1Url;
            xmlSignDigestMethod.Attributes.Append(xmlSignDigestMethodAttribute);
            xadesCertDigest.AppendChild(xmlSignDigestMethod);

            XmlElement xadesCertDigestValue = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
            // GetCertHash returns the SHA-1 hash of the encoded certificate, which matches the
            // SHA-1 algorithm URI declared above.
            xadesCertDigestValue.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());
            xadesCertDigest.AppendChild(xadesCertDigestValue);

            XmlElement xadesIssuerSerial = document.CreateElement("IssuerSerial");
            xadesCert.AppendChild(xadesIssuerSerial);

            XmlElement xadesX509IssuerName = document.CreateElement("X509IssuerName", SignedXml.XmlDsigNamespaceUrl);
            xadesX509IssuerName.InnerText = signingCertificate.Issuer;
            xadesIssuerSerial.AppendChild(xadesX509IssuerName);
            XmlElement xadesX509SerialNumber = document.CreateElement("X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);
            // SerialNumber gives the serial as a hexadecimal string, not a decimal integer.
            xadesX509SerialNumber.InnerText = signingCertificate.SerialNumber;
            xadesIssuerSerial.AppendChild(xadesX509SerialNumber);

            DataObject dataObject = new DataObject();
            // SelectNodes(".") yields a list holding only the QualifyingProperties element, so the
            // Object wraps that element with its whole subtree.
            dataObject.Data = xadesQualifyingProperties.SelectNodes(".");

            signedXml.AddObject(dataObject);
        }
    }
}
