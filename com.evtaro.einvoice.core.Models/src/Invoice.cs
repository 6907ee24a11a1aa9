/*
 * Plain property bag for one record: decimal Id, string Guid, Content, Manifest and Result, plus
 * an IsBangKe flag.
 */
using System;

namespace com.evtaro.einvoice.core.Models
{
    public class Invoice
    {
        public decimal Id { get; set; }
        public string Guid { get; set; }
        public string Content { get; set; }
        public string Manifest { get; set; }
        public string Result { get; set; }
        public bool IsBangKe { get; set; }
    }
}
