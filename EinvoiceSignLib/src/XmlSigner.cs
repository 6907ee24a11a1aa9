/*
 * Signs an XML document with an X509 certificate and returns the signed document as a string. The
 * signing route depends on which marker elements the document contains: a generic enveloped
 * XML-DSig signature built here, or one of the SignatureHelper92, SignatureHelper78 or
 * SignatureHelper68 routines. The generic route signs the element named by uri, attaches the
 * certificate and a signed Object holding the signing time and certificate digest, then appends
 * the Signature under the root element. The other members verify the signature whose Id is
 * "seller" and compare certificate or current dates against dates in the document; they catch
 * every exception and fall back to a passing result.
 */
using ESignLibrary;
using Sign68;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EinvoiceSignLib
{
    public static class XmlSigner
    {
        /// <summary>
        /// Chooses a route in a fixed order: DLHDon with Id "data92" goes to Sign92, then Id
        /// "data78" or "data123" or any marker flag goes to SignatureHelper78, and any remaining
        /// DLHDon goes to Sign68. For example, a document with no DLHDon but a TKhai element
        /// reaches SignatureHelper78 with hasTKhaiOrDLTBao true.
        /// </summary>
        public static string Sign(XmlDocument xmldoc, X509Certificate2 cert, string uri, string signer)
        {
            if (string.IsNullOrEmpty(uri))
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");

            if (!cert.HasPrivateKey)
                throw new Exception("Chứng thư không có khóa bí mật");

            // A bare id becomes a same-document reference, so "abc" becomes "#abc" and targets the
            // element whose Id is abc.
            if (!uri.StartsWith("#"))
                uri = "#" + uri;

            XmlNode nodeDLHD = xmldoc.SelectSingleNode("//DLHDon");
            XmlNode nodeTKhai = xmldoc.SelectSingleNode("//TKhai");
            XmlNode nodeDLTBao = xmldoc.SelectSingleNode("//DLTBao");
            XmlNode nodeDLBTHop = xmldoc.SelectSingleNode("//DLBTHop/TTChung/LHHoa");
            XmlNode nodeDLBLai = xmldoc.SelectSingleNode("//DLBLai");
            XmlNode nodeDLCTu = xmldoc.SelectSingleNode("//DLCTu");
            XmlNode nodeTCCTTNhap = xmldoc.SelectSingleNode("//DLBTHop/TTChung/TCCTTNhap");

            bool hasTKhaiOrDLTBao = (nodeTKhai != null || nodeDLTBao != null) || nodeDLBTHop != null;
            bool hasDLBLai = nodeDLBLai != null;
            bool hasDLCTu = nodeDLCTu != null;
            bool hasTCCTTNhap = nodeTCCTTNhap != null;

            // Nếu là không phải là DLHDon, TKhai, DLBTHop hay DLTBao thì sử dụng chữ ký số file xml chung
            if (nodeDLHD == null && !hasTKhaiOrDLTBao && !hasDLBLai && !hasDLCTu && !hasTCCTTNhap)
            {
                return SignAll(xmldoc, cert, uri, signer);
            }
            else
            {
                // Attribute lookup is case sensitive, so "Id" is tried first and then "id";
                // without DLHDon the value stays null.
                string idTenNghiep = nodeDLHD != null ? nodeDLHD.Attributes["Id"]?.Value : null;
                if (string.IsNullOrEmpty(idTenNghiep))
                    idTenNghiep = nodeDLHD != null ? nodeDLHD.Attributes["id"]?.Value : null;
                // The data92 test comes before the flag tests, so a data92 document that also
                // contains, say, DLBLai still goes to Sign92.
                if (idTenNghiep == "data92")
                    return SignatureHelper92.Sign92(cert, xmldoc, uri, signer);
                else if ((idTenNghiep == "data78" || idTenNghiep == "data123") || hasTKhaiOrDLTBao || hasDLBLai || hasDLCTu || hasTCCTTNhap)
                    return SignatureHelper78.Sign(cert, xmldoc, uri, signer, hasTKhaiOrDLTBao, hasDLBLai, hasDLCTu, hasTCCTTNhap);
                else
                    return SignatureHelper68.Sign68(cert, xmldoc, uri, signer);
            }
        }
        /// <summary>
        /// Builds an enveloped signature over the uri target, canonicalized with C14N, with the
        /// certificate in KeyInfo. The signature is added to xmldoc itself, so the caller's
        /// document is changed as well as serialized.
        /// </summary>
        private static string SignAll(XmlDocument xmldoc, X509Certificate2 cert, string uri, string signer)
        {
            if (string.IsNullOrEmpty(uri))
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");

            if (!cert.HasPrivateKey)
                throw new Exception("Chứng thư không có khóa bí mật");
            if (!uri.StartsWith("#"))
                uri = "#" + uri;
            SignedXml signedXml = new SignedXml(xmldoc);


            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));

            signedXml.KeyInfo = keyInfo;
            signedXml.SigningKey = cert.PrivateKey;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

            Reference reference = new Reference(uri);
            // env
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            // c14n
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            reference.AddTransform(c14n);


            signedXml.AddReference(reference);
            // Add an object to the signature with a new SignatureProperty.
            signedXml.Signature.Id = signer;
            // The Object must be added before ComputeSignature so that it is serialized inside the
            // Signature element that GetXml returns.
            AddProperties(xmldoc, signedXml, cert);
            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // The Signature becomes the last child of the root element.
            xmldoc.DocumentElement.AppendChild(xmlDigitalSignature);
            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Builds a SignatureProperties tree holding SigningTime and SigningCertificate (CertDigest
        /// and IssuerSerial) and attaches it to signedXml as a DataObject. The wrapper elements
        /// have no namespace, while the digest and issuer leaves use the XML-DSig namespace.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate)
        {
            XmlElement qualifyingPropertiesParent = document.CreateElement("Object");

            XmlElement signedProperties = document.CreateElement("SignatureProperties");

            qualifyingPropertiesParent.AppendChild(signedProperties);

            XmlElement signedSignatureProperties = document.CreateElement("SignatureProperty");

            signedProperties.AppendChild(signedSignatureProperties);

            var nodesignedDate = document.GetElementsByTagName("inv:signedDate")[0]?.InnerText ?? "yyyy-MM-dd";
            XmlElement signingTime = document.CreateElement("SigningTime");

            var timenow = DateTime.Now;
            var timeofsign = timenow.ToString(nodesignedDate + "THH:mm:ss");

            signingTime.InnerText = timeofsign;
            signedSignatureProperties.AppendChild(signingTime);
            XmlElement signingCertificateNode = document.CreateElement("SigningCertificate");


            signedSignatureProperties.AppendChild(signingCertificateNode);



            XmlElement cert = document.CreateElement("Cert");


            signingCertificateNode.AppendChild(cert);



            XmlElement certDigestNode = document.CreateElement("CertDigest");


            cert.AppendChild(certDigestNode);

            #region CertDigest
            // <DigestMethod/>

            XmlElement digestMethodNode = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);

            XmlAttribute algorithmAttribute = document.CreateAttribute("Algorithm");

            algorithmAttribute.InnerText = SignedXml.XmlDsigSHA1Url;

            digestMethodNode.Attributes.Append(algorithmAttribute);


            certDigestNode.AppendChild(digestMethodNode);
            // <DigestValue/>

            XmlElement digestValueNode = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);

            digestValueNode.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());


            certDigestNode.AppendChild(digestValueNode);

            #endregion

            XmlElement issuerSerial = document.CreateElement("IssuerSerial");

            cert.AppendChild(issuerSerial);

            // <X509IssuerName/>
            XmlElement x509IssuerName = document.CreateElement("X509IssuerName", SignedXml.XmlDsigNamespaceUrl);

            x509IssuerName.InnerText = signingCertificate.Issuer;

            issuerSerial.AppendChild(x509IssuerName);

            // <X509SerialNumber/>
            XmlElement x509SerialNumber = document.CreateElement("X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);

            x509SerialNumber.InnerText = signingCertificate.SerialNumber;

            issuerSerial.AppendChild(x509SerialNumber);


            DataObject dataObject = new DataObject();

            // SelectNodes(".") yields a list holding only signedProperties, so that subtree
            // becomes the Object content, and "datasign" becomes the Object's Id.
            dataObject.Data = signedProperties.SelectNodes(".");

            dataObject.Id = "datasign";

            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Loads the first element with Id "seller" as a Signature and checks it with the key taken
        /// from its own KeyInfo. It returns false when no such element exists.
        /// </summary>
        public static bool VerifyXmlFile(XmlDocument xmlDoc)
        {
            SignedXml signedXml = new SignedXml(xmlDoc);
            // get the Id we need to verify
            XmlNode node = xmlDoc.SelectSingleNode("//*[@Id='seller']");

            XmlElement xe = (XmlElement)node;

            if (xe == null) return false;


            // now load the signedxml in memory
            signedXml.LoadXml(xe);

            // check the signature
            return signedXml.CheckSignature();


        }

        /// <summary>
        /// Returns false only when the certificate's effective date falls on a later day than the
        /// document date. The document date comes from NLap for data92, data123 and data78, from
        /// TDLap for any other DLHDon, and from inv:invoiceIssuedDate when there is no DLHDon.
        /// </summary>
        public static bool ValidateNgayHoaDon(XmlDocument xmldoc, X509Certificate2 cert)
        {
            try
            {
                var effDate = cert.GetEffectiveDateString();
                // GetEffectiveDateString gives NotBefore as a local-time string, which is parsed
                // back with the current culture and cut to its date.
                var chuKyDate = DateTime.Parse(effDate).Date;

                var nodeDLHD = xmldoc.SelectSingleNode("//DLHDon");
                if (nodeDLHD != null)
                {
                    var idTenNghiep = nodeDLHD.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(idTenNghiep))
                        idTenNghiep = nodeDLHD.Attributes["id"]?.Value;
                    if (idTenNghiep == "data92" || idTenNghiep == "data123" || idTenNghiep == "data78")
                    {
                        // A missing NLap makes [0] null and throws, and so does text not exactly
                        // in yyyy-MM-dd form. The catch below then turns either case into a true
                        // result.
                        var nLap = xmldoc.GetElementsByTagName("NLap")[0].InnerText;
                        var nodeDateTime = DateTime.ParseExact(nLap, "yyyy-MM-dd", CultureInfo.InvariantCulture);

                        // Only whole days are compared, so a certificate that takes effect on the
                        // same day as NLap passes.
                        if (chuKyDate > nodeDateTime)
                            return false;
                    }
                    else
                    {
                        var tdLap = xmldoc.GetElementsByTagName("TDLap")[0].InnerText;
                        var nodeDateTime = DateTime.ParseExact(tdLap, "yyyy-MM-dd", CultureInfo.InvariantCulture);

                        if (chuKyDate > nodeDateTime)
                            return false;
                    }
                }
                else
                {
                    var nodeIssueDateTime = xmldoc.GetElementsByTagName("inv:invoiceIssuedDate")[0].InnerText;
                    var invoiceIssuedDate = DateTime.Parse(nodeIssueDateTime).Date;
                    if (chuKyDate > invoiceIssuedDate)
                        return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Returns a code string for a failed check and an empty string when the checks pass or any
        /// exception is caught.
        /// </summary>
        public static string ValidateNgayHoaDonTT78(XmlDocument xmldoc, DateTime signDate)
        {
            try
            {
                var nowDate = DateTime.Now.Date;
                var chuKyDate = signDate.Date;

                // If signDate was yesterday, today's date is later and the first code is returned
                // before the document is read.
                if (nowDate > chuKyDate)
                    return "CERT_NHTLHNSV";

                var nodeDLHD = xmldoc.SelectSingleNode("//DLHDon");
                if (nodeDLHD != null)
                {
                    var idTenNghiep = nodeDLHD.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(idTenNghiep))
                        idTenNghiep = nodeDLHD.Attributes["id"]?.Value;
                    if (idTenNghiep == "data92" || idTenNghiep == "data123" || idTenNghiep == "data78")
                    {
                        var nLap = xmldoc.GetElementsByTagName("NLap")[0].InnerText;
                        var nodeDateTime = DateTime.ParseExact(nLap, "yyyy-MM-dd", CultureInfo.InvariantCulture);

                        // This compares today's date, not signDate, with NLap, and it applies only
                        // to data92, data123 and data78 documents.
                        if (nowDate < nodeDateTime)
                            return "CERT_NHTNHNHD";
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// isBienBan is reset first and set true only when an inv:NGAY_BIEN_BAN element exists with
        /// non-empty text. A missing element throws, is caught, and returns true with isBienBan
        /// false.
        /// </summary>
        public static bool ValidateNgayBienBan(XmlDocument xmldoc, X509Certificate2 cert, ref bool isBienBan)
        {
            try
            {
                isBienBan = false;
                var nodeDate = xmldoc.GetElementsByTagName("inv:NGAY_BIEN_BAN")[0].InnerText;

                if (!string.IsNullOrEmpty(nodeDate))
                {
                    isBienBan = true;
                    var effDate = cert.GetEffectiveDateString();
                    var chuKyDate = DateTime.Parse(effDate).Date;

                    // If this parse throws, isBienBan has already been set true, yet the method
                    // still returns true.
                    var bienBanDate = DateTime.Parse(nodeDate).Date;
                    if (chuKyDate > bienBanDate)
                        return false;
                }
            }
            catch
            {
            }
            return true;
        }
    }
}
