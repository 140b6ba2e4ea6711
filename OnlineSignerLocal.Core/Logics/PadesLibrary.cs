/*
 * Holds one PDF's bytes and offers three operations on it. GetFiles and VerifyAll read the bytes
 * stored by Open, so Open must be called first. Sign works only on the file it is passed and
 * leaves the stored bytes alone. VerifyAll reads each signature field with iTextSharp, checks its
 * CMS signature and time-stamp, and builds a padesVerification XML report from the elements made
 * by Action and Result. The report carries Json.NET array markers so PadesManager can turn it into
 * JSON and bind it to the verification DTOs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using iTextSharp.text.pdf;
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model.DTOs;
using PadesSignerLib;
using PAdesLTVCustom.TSAClients;

namespace OnlineSignerLocal.Core.Logics
{
    public class PadesLibrary : IPadesLibrary
    {
        private const string PDF_EXTENSION = ".pdf";
        private const string VALID = "VALID";
        private const string INVALID = "INVALID";
        /// <summary>
        /// Json.NET's JSON namespace; its json:Array attribute makes SerializeXNode emit an element
        /// as an array even when only one is present.
        /// </summary>
        private static readonly XNamespace Json = "http://james.newtonking.com/projects/json";

        /// <summary>
        /// Set by Open and read by GetFiles and VerifyAll; an instance keeps only the most recently
        /// opened PDF.
        /// </summary>
        private byte[] _pdf;

        public void Open(byte[] pdfFile)
        {
            _pdf = pdfFile;
        }

        /// <summary>
        /// The opened PDF is the only file: the signatures sit inside it.
        /// </summary>
        public List<FileDetailDto> GetFiles()
        {
            return new List<FileDetailDto> { new FileDetailDto { Name = Guid.NewGuid() + PDF_EXTENSION, RawData = _pdf } };
        }

        /// <summary>
        /// One action per signature field, with a nested action for the CMS signature over the
        /// field's byte ranges and, when the signer carries one, for its time-stamp. The document
        /// is valid when it has signatures and every check passed.
        /// </summary>
        public XmlDocument VerifyAll()
        {
            // Taken once, so every action and the root report share the same verification time,
            // formatted in UTC with a trailing Z.
            var time = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            var fields = new PdfReader(_pdf).AcroFields;
            var signatures = new List<XElement>();
            var failures = new List<string>();
            foreach (string name in fields.GetSignatureNames())
            {
                var dictionary = fields.GetSignatureDictionary(name);
                var range = dictionary.GetAsArray(PdfName.Byterange);
                var signedBytes = new MemoryStream();
                // ByteRange lists offset and length pairs, copied in order into one stream. For
                // example, [0, 100, 200, 50] gives bytes 0–99 followed by bytes 200–249, and an
                // odd trailing entry is skipped.
                for (int i = 0; i + 1 < range.Size; i += 2)
                    signedBytes.Write(_pdf, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
                var checks = new List<XElement>();
                try
                {
                    // The Contents entry holds the encoded signature, which is parsed here and
                    // then checked against the copied ranges.
                    var document = SignedDocument.FromByteArray(dictionary.GetAsString(PdfName.Contents).GetOriginalBytes());
                    var valid = document.Verify(signedBytes.ToArray());
                    checks.Add(Action("SignatureValue", name, time, valid, valid ? "The signature over the signed byte ranges is valid." : "The signed byte ranges do not match the signature."));
                    // Only the first signer's time-stamp is checked.
                    if (document.GetSigner(0).HasTimeStamp)
                    {
                        valid = document.GetSigner(0).VerifyTimeStamp();
                        checks.Add(Action("TimeStamp", name, time, valid, valid ? "The time-stamp covers the signature value." : "The time-stamp does not verify."));
                    }
                }
                catch (Exception ex)
                {
                    checks.Add(Action("SignatureValue", name, time, false, ex.Message));
                }
                // Each failed check becomes a line such as "Sig1 TimeStamp: The time-stamp does
                // not verify.", and these lines are joined with semicolons into the root message
                // below.
                failures.AddRange(checks.Where(c => (string)c.Element("result").Attribute("status") == INVALID)
                    .Select(c => $"{name} {(string)c.Attribute("id")}: {(string)c.Element("result").Attribute("message")}"));
                var allValid = checks.All(c => (string)c.Element("result").Attribute("status") == VALID);
                // The action's object is the signer name from the dictionary's Name entry, falling
                // back to the field name when that entry is missing.
                signatures.Add(Action(name, dictionary.GetAsString(PdfName.Name)?.ToUnicodeString() ?? name, time, allValid,
                    allValid ? "The signature is valid." : "The signature is not valid.", checks));
            }

            // A document with no signature fields gets an INVALID root result, because validity
            // needs at least one signature and no failures.
            var message = signatures.Count == 0 ? "The document has no signature."
                : failures.Count == 0 ? $"All {signatures.Count} signature(s) are valid." : string.Join("; ", failures);
            var root = new XElement("padesVerification", new XAttribute(XNamespace.Xmlns + "json", Json),
                Result(signatures.Count > 0 && failures.Count == 0, message),
                new XElement("verificationTime", time),
                new XElement("details", signatures));
            // The report is reparsed into an XmlDocument because that is the method's return type.
            var xml = new XmlDocument();
            xml.LoadXml(root.ToString());
            return xml;
        }

        /// <summary>
        /// An action of the report; json:Array keeps a single action a list in the JSON.
        /// </summary>
        private static XElement Action(string id, string obj, string time, bool valid, string message, IEnumerable<XElement> children = null)
        {
            return new XElement("action", new XAttribute(Json + "Array", "true"), new XAttribute("id", id), new XAttribute("object", obj),
                new XElement("verificationTime", time), Result(valid, message), children);
        }

        private static XElement Result(bool valid, string message)
        {
            return new XElement("result", new XAttribute("status", valid ? VALID : INVALID), new XAttribute("message", message));
        }

        public SignFilesDto Sign(FileDetailDto file, X509Certificate2 signingCertificate, X509Certificate2 authCertificate, string timeStampUrl = null)
        {

            // Signs with SHA-256 regardless of the certificate.
            var signer = new X509Certificate2Signature(signingCertificate, "SHA-256");

            // The signer without a time-stamp client is built first and replaced below when a URL
            // is given.
            var digitalSigner = new CustomDigitalSigner(signer);

            // A timestamp client is only attached when a URL is given; the auth certificate goes
            // to the TSA client.
            if (timeStampUrl != null)
            {
                var tsa = new EimzaTsaClient(timeStampUrl, authCertificate);
                digitalSigner = new CustomDigitalSigner(signer, tsa);
            }
            var pdfSigner = new CustomPdfSigner(digitalSigner)
            {
                AddCACertificate = true,
                SignatureContact = "OnlineSigner V2",
                SignatureOnPage = 1,
                SignaturePositionLowerLeftX = CustomPdfSigner.Auto,
                SignaturePositionLowerLeftY = CustomPdfSigner.Auto,
                SignaturePositionUpperRightX = CustomPdfSigner.Auto,
                SignaturePositionUpperRightY = CustomPdfSigner.Auto,
                FontSize = 10f,
                SignatureVisible = false
            };

            using (MemoryStream inputStream = new MemoryStream(file.RawData))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // The signed result is read from the output stream after Sign returns.
                    pdfSigner.Sign(inputStream, outputStream);
                    byte[] rawData = outputStream.ToArray();
                    // The name is the input name (with its own extension), a GUID and .pdf, so
                    // "a.pdf" becomes "a.pdf<guid>.pdf".
                    return (new SignFilesDto { RawData = rawData, Name = file.Name + Guid.NewGuid().ToString() + PDF_EXTENSION });
                }
            }



        }
    }
}
