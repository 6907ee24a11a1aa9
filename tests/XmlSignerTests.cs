/*
 * xUnit tests that drive XmlSigner with a freshly made self-signed RSA certificate and small
 * inline XML documents, then check where signatures land and that each one verifies. Signed output
 * is reloaded into a new XmlDocument before any further use, so every step works on serialized
 * text, as the example program does. The date checks use offsets from today, built with Day,
 * against the certificate's validity start, which MakeCert sets ten days back.
 */
using EinvoiceSignLib;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace Tests
{
    public class XmlSignerTests
    {
        /// <summary>
        /// One certificate is shared by every test; its key pair is created once, when the class is
        /// first initialized.
        /// </summary>
        static readonly X509Certificate2 cert = MakeCert();

        static X509Certificate2 MakeCert()
        {
            // The key is 2048-bit RSA with SHA-256 and PKCS#1 padding. NotBefore is ten days ago,
            // so a date twenty days ago falls before it and today falls after it.
            var request = new CertificateRequest("CN=Test", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(365));
        }

        static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Builds a minimal HDon invoice whose DLHDon carries the given Id and NLap date; it has no
        /// DSCKS, so signing has to create one.
        /// </summary>
        static string Invoice(string id, string nLap) =>
            $"<HDon><DLHDon Id=\"{id}\"><TTChung><NLap>{nLap}</NLap></TTChung><NDHDon><Ten>A</Ten></NDHDon></DLHDon></HDon>";

        /// <summary>
        /// Today shifted by the given number of days, in yyyy-MM-dd form; Day(-20) gives a date
        /// before the certificate start.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// Requires an exact count of ds:Signature elements anywhere in the document and verifies
        /// each one separately against the whole document, so a later signature must not break an
        /// earlier one.
        /// </summary>
        static void AssertSignatures(XmlDocument doc, int count)
        {
            var signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            Assert.Equal(count, signatures.Count);
            foreach (XmlElement signature in signatures)
            {
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(signature);
                Assert.True(signedXml.CheckSignature());
            }
        }

        [Fact]
        public void GenericXmlIsSignedAndVerified()
        {
            var doc = Load("<inv:invoice xmlns:inv=\"urn:inv\"><inv:invoiceData id=\"data\"><inv:signedDate>2024-01-05</inv:signedDate><inv:buyerName>A</inv:buyerName></inv:invoiceData></inv:invoice>");
            doc = Load(XmlSigner.Sign(doc, cert, "data", "seller"));
            Assert.True(XmlSigner.VerifyXmlFile(doc));

            // Changing signed content after signing must make verification fail.
            doc.GetElementsByTagName("inv:buyerName")[0].InnerText = "B";
            Assert.False(XmlSigner.VerifyXmlFile(doc));

            // A document with no signedDate element must still sign and verify.
            var noSignedDate = Load("<invoice><invoiceData id=\"data\"><buyerName>A</buyerName></invoiceData></invoice>");
            Assert.True(XmlSigner.VerifyXmlFile(Load(XmlSigner.Sign(noSignedDate, cert, "data", "seller"))));
        }

        [Fact]
        public void Sign68PutsSellerAndBuyerSignatures()
        {
            var seller = Load(XmlSigner.Sign(Load(Invoice("data", Day(0))), cert, "data", "seller"));
            Assert.NotNull(seller.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']"));
            AssertSignatures(seller, 1);

            var buyer = Load(XmlSigner.Sign(Load(Invoice("data", Day(0))), cert, "data", "buyer"));
            Assert.NotNull(buyer.SelectSingleNode("/HDon/DSCKS/NMua/*[local-name()='Signature']"));
            AssertSignatures(buyer, 1);
        }

        [Fact]
        public void Sign78PutsSellerThenBuyerInOneDSCKS()
        {
            var doc = Load(XmlSigner.Sign(Load(Invoice("data78", Day(0))), cert, "data78", "seller"));
            Assert.NotNull(doc.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']"));
            AssertSignatures(doc, 1);

            doc = Load(XmlSigner.Sign(doc, cert, "data78", "buyer"));
            // The buyer signature joins the seller's DSCKS rather than adding a second one.
            Assert.Single(doc.SelectNodes("//DSCKS"));
            Assert.NotNull(doc.SelectSingleNode("/HDon/DSCKS/NMua/*[local-name()='Signature']"));
            AssertSignatures(doc, 2);
        }

        [Fact]
        public void Sign78PutsDeclarationInNNT()
        {
            // The input already holds an empty NNT slot, so finding a single NNT afterwards shows
            // that the slot was reused.
            var doc = Load("<TKhai><DLTKhai Id=\"data\"><Ten>A</Ten></DLTKhai><DSCKS><NNT/></DSCKS></TKhai>");
            doc = Load(XmlSigner.Sign(doc, cert, "data", "seller"));
            Assert.Single(doc.SelectNodes("//NNT"));
            Assert.NotNull(doc.SelectSingleNode("/TKhai/DSCKS/NNT/*[local-name()='Signature']"));
            AssertSignatures(doc, 1);
        }

        [Fact]
        public void Sign92PutsBuyerInNMua()
        {
            var doc = Load(XmlSigner.Sign(Load(Invoice("data92", Day(0))), cert, "data92", "buyer"));
            Assert.NotNull(doc.SelectSingleNode("/HDon/DSCKS/NMua/*[local-name()='Signature']"));
            AssertSignatures(doc, 1);
        }

        [Fact]
        public void SignRefusesEmptyUriAndCertificateWithoutKey()
        {
            // Both an empty Reference URI and a certificate without a private key must throw;
            // Assert.Throws matches exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => XmlSigner.Sign(Load(Invoice("data", Day(0))), cert, "", "seller"));
            // Loading from RawData yields the public certificate only, with no private key.
            var publicOnly = X509CertificateLoader.LoadCertificate(cert.RawData);
            Assert.Throws<Exception>(() => XmlSigner.Sign(Load(Invoice("data", Day(0))), publicOnly, "data", "seller"));
        }

        [Fact]
        public void ValidateNgayHoaDonComparesNLapWithCertificateStart()
        {
            // An NLap twenty days ago falls before the certificate start, ten days ago, while
            // today falls after it.
            Assert.False(XmlSigner.ValidateNgayHoaDon(Load(Invoice("data78", Day(-20))), cert));
            Assert.True(XmlSigner.ValidateNgayHoaDon(Load(Invoice("data78", Day(0))), cert));
        }

        [Fact]
        public void ValidateNgayHoaDonTT78ChecksSignDateAndNLap()
        {
            // The second argument acts as a cutoff. With it set to yesterday, an NLap of today
            // gives the first code. With it thirty days ahead, an NLap of tomorrow gives the
            // second code and an NLap of today gives an empty string.
            Assert.Equal("CERT_NHTLHNSV", XmlSigner.ValidateNgayHoaDonTT78(Load(Invoice("data78", Day(0))), DateTime.Today.AddDays(-1)));
            Assert.Equal("CERT_NHTNHNHD", XmlSigner.ValidateNgayHoaDonTT78(Load(Invoice("data78", Day(1))), DateTime.Today.AddDays(30)));
            Assert.Equal("", XmlSigner.ValidateNgayHoaDonTT78(Load(Invoice("data78", Day(0))), DateTime.Today.AddDays(30)));
        }

        [Fact]
        public void ValidateNgayBienBanComparesMinutesDateWithCertificateStart()
        {
            // isBienBan is passed by ref and reports whether the document was treated as minutes:
            // true for the inv:BienBan document and false for a plain invoice.
            bool isBienBan = false;
            var minutes = Load($"<inv:BienBan xmlns:inv=\"urn:inv\"><inv:NGAY_BIEN_BAN>{Day(-20)}</inv:NGAY_BIEN_BAN></inv:BienBan>");
            // NGAY_BIEN_BAN twenty days ago falls before the certificate start, so the check
            // returns false.
            Assert.False(XmlSigner.ValidateNgayBienBan(minutes, cert, ref isBienBan));
            Assert.True(isBienBan);

            Assert.True(XmlSigner.ValidateNgayBienBan(Load(Invoice("data", Day(0))), cert, ref isBienBan));
            Assert.False(isBienBan);
        }
    }
}
