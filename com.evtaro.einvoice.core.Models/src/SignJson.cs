/*
 * Container that groups a token, a Seller or Buyer role, a tax code, Invoice records, a note,
 * result text and PDF bytes.
 */
using System.Collections.Generic;
using static com.evtaro.einvoice.core.Models.SignerEnum;

namespace com.evtaro.einvoice.core.Models
{
    public class SignJson
    {
        public string Token { get; set; }
        public Signer Signer { get; set; }
        public string TaxCode { get; set; }
        public List<Invoice> Eivs { get; set; }
        public string Note { get; set; }
        public string Result { get; set; }

        public byte[] PdfData { get; set; }
    }
}
