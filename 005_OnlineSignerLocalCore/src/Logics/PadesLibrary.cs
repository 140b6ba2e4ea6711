using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp0.text.pdf;
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model.DTOs;
using PadesSignerLib;
using PAdesLTVCustom.TSAClients;

namespace OnlineSignerLocal.Core.Logics
{
    public class PadesLibrary : IPadesLibrary
    {
        private const string PDF_EXTENSION = ".pdf";

        /// <summary>
        /// Always returns null, so a caller that enumerates the result will throw.
        /// </summary>
        public List<FileDetailDto> GetFiles()
        {
            return null;
        }

        public SignFilesDto Sign(FileDetailDto file, X509Certificate2 signingCertificate, X509Certificate2 authCertificate, string timeStampUrl = null)
        {

            // Signs with SHA-256 regardless of the certificate.
            var signer = new X509Certificate2Signature(signingCertificate, "SHA-256");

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
                SignaturePositionLowerLeftX = -1,
                SignaturePositionLowerLeftY = -1,
                SignaturePositionUpperRightX = -1,
                SignaturePositionUpperRightY = -1,
                FontSize = 10f,
                SignatureVisible = false
            };

            using (MemoryStream inputStream = new MemoryStream(file.RawData))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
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
