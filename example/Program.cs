/*
 * Command-line example that reads a JSON request and loads a PKCS#12 certificate with its
 * password. It signs each invoice's XML content with XmlSigner.Sign, using the given data Id and
 * the lower-cased signer name. It then prints the whole request, with each invoice's Result filled
 * in, as indented JSON. The arguments are positional: request file, certificate file, password and
 * data Id.
 */
using com.evtaro.einvoice.core.Models;
using EinvoiceSignLib;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace Example
{
    // Usage: dotnet run --project example -- request.json cert.pfx password dataId
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            // Enums in the JSON are read and written by name rather than by number.
            options.Converters.Add(new JsonStringEnumConverter());

            SignJson request = JsonSerializer.Deserialize<SignJson>(File.ReadAllText(args[0]), options);
            X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(args[1], args[2]);
            // Lower-casing turns a signer whose text is Buyer into "buyer", the form the signing
            // calls compare against.
            string signer = request.Signer.ToString().ToLowerInvariant();

            // A request without Eivs is printed back unchanged.
            if (request.Eivs != null)
            {
                foreach (Invoice invoice in request.Eivs)
                {
                    // One bad invoice keeps its error message and does not stop the batch.
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(invoice.Content);
                        invoice.Result = XmlSigner.Sign(doc, cert, args[3], signer);
                    }
                    catch (Exception ex)
                    {
                        // On failure Result holds the exception message in place of the signed
                        // XML, so callers must tell the two apart.
                        invoice.Result = ex.Message;
                    }
                }
            }
            Console.WriteLine(JsonSerializer.Serialize(request, options));
        }
    }
}
