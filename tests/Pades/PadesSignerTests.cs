using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlgorithmManagerLayer;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using OnlineSignerLocal.Core.Logics;
using OnlineSignerLocal.Model.DTOs;
using PadesSignerLib;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Pades
{
    /// <summary>
    /// PAdES signing as PadesLibrary.Sign joins it, with the card stand-in's certificates, checked
    /// by SignedDocument over the signed byte ranges and by poppler's pdfsig.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class PadesSignerTests
    {
        private const string SignSerial = "5A1B2C3D4E5F6071000000000A11";
        private const string AuthSerial = "5A1B2C3D4E5F6071000000000A10";
        private readonly StandIns _standIns;

        public PadesSignerTests(StandIns standIns) => _standIns = standIns;

        [Fact]
        public void SignedPdfVerifiesOverItsByteRanges()
        {
            var pdf = Sign(timeStamp: false);
            // /Contents holds the CMS; only the bytes outside it, given by /ByteRange, are signed.
            var document = SignedDocument.FromByteArray(Contents(pdf, out var signedBytes));

            Assert.True(document.IsCades);
            Assert.Equal(2, document.Certificates.Count);
            Assert.True(document.Verify(signedBytes));
            Assert.Contains("Signature is Valid.", PdfSig(pdf));
        }

        [Fact]
        public void ChangedByteInTheSignedRangeFailsVerification()
        {
            var pdf = Sign(timeStamp: false);
            var document = SignedDocument.FromByteArray(Contents(pdf, out var signedBytes));

            // Flips the lowest bit of the middle signed byte.
            signedBytes[signedBytes.Length / 2] ^= 1;

            Assert.False(document.Verify(signedBytes));
        }

        [Fact]
        public void TimeStampedSignerCarriesTokenOverItsSignature()
        {
            var pdf = Sign(timeStamp: true);
            var document = SignedDocument.FromByteArray(Contents(pdf, out var signedBytes));
            Assert.True(document.Verify(signedBytes));

            var signer = new CmsSignedData(document.ToByteArray()).GetSignerInfos().GetSigners()[0];
            var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            // The token sits in the unsigned signature-time-stamp attribute and must validate
            // against the tsa certificate.
            var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
            token.Validate(new X509CertificateParser().ReadCertificate(PkiCert("tsa").RawData));
            // The imprint is SHA-256 over the signer's signature value, which binds the token to
            // this signature.
            Assert.Equal(SHA256.Create().ComputeHash(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
            Assert.Contains("Signature is Valid.", PdfSig(pdf));
        }

        [Fact]
        public void SignsAPdfWhoseXrefMustBeRebuilt()
        {
            var pdf = MakePdf();
            // Cutting at the last startxref drops the pointer to the cross-reference table, so the
            // reader has to rebuild it.
            var pdfWithoutStartxref = pdf.Take(Encoding.ASCII.GetString(pdf).LastIndexOf("startxref")).ToArray();

            var signed = Sign(timeStamp: false, pdfWithoutStartxref);

            Assert.True(SignedDocument.FromByteArray(Contents(signed, out var signedBytes)).Verify(signedBytes));
        }

        [Fact]
        public void SignerMadeFromTheCertificatesSigns()
        {
            var output = new MemoryStream();
            new CustomPdfSigner(FromStore(SignSerial), FromStore(AuthSerial)).Sign(new MemoryStream(MakePdf()), output);

            Assert.True(SignedDocument.FromByteArray(Contents(output.ToArray(), out var signedBytes)).Verify(signedBytes));
        }

        [Fact]
        public void InvisibleSignatureHasNoWidgetArea()
        {
            var fields = new PdfReader(Sign(timeStamp: false)).AcroFields;

            // GetFieldPositions gives the page number first, then the four rectangle coordinates;
            // all zeros means there is no visible area.
            Assert.Equal(new float[] { 0, 0, 0, 0 }, fields.GetFieldPositions(fields.GetSignatureNames()[0]).Skip(1));
        }

        [Fact]
        public void AttachedCmsGivesItsContentAndVerifiesOnlyWithASigner()
        {
            var dir = NewTempDir();
            File.WriteAllText(Path.Combine(dir, "data.txt"), "content");
            // -nodetach embeds the content, so Verify and PlainText need no separate data.
            OpenSsl($"cms -sign -nodetach -binary -in data.txt -signer {PkiFile("sign.crt")} -inkey {PkiFile("sign.key")} -outform DER -out cms.der", dir);
            var signed = SignedDocument.FromByteArray(File.ReadAllBytes(Path.Combine(dir, "cms.der")));
            var content = Encoding.ASCII.GetBytes("content");
            // A generator with no signer added yields SignedData without signers, which Verify
            // must refuse whether the content is embedded or detached.
            var noSigner = new CmsSignedDataGenerator();

            Assert.True(signed.Verify());
            Assert.Equal(content, signed.PlainText);
            Assert.False(SignedDocument.FromByteArray(noSigner.Generate(new CmsProcessableByteArray(content), true).GetEncoded()).Verify());
            Assert.False(SignedDocument.FromByteArray(noSigner.Generate(new CmsProcessableByteArray(content), false).GetEncoded()).Verify(content));
        }

        [Theory]
        [InlineData("DER")]
        [InlineData("PEM")]
        [InlineData("Base64")]
        public void FromByteArrayReadsEachEncoding(string encoding)
        {
            var dir = NewTempDir();
            File.WriteAllText(Path.Combine(dir, "data.txt"), "content");
            // Without -nodetach the content is detached, so Verify is given it.
            OpenSsl($"cms -sign -binary -in data.txt -signer {PkiFile("sign.crt")} -inkey {PkiFile("sign.key")} -outform DER -out cms.der", dir);
            var der = File.ReadAllBytes(Path.Combine(dir, "cms.der"));
            var base64 = Convert.ToBase64String(der);
            var input = encoding == "DER" ? der
                : Encoding.ASCII.GetBytes(encoding == "PEM" ? $"-----BEGIN CMS-----\n{base64}\n-----END CMS-----\n" : base64);

            var document = SignedDocument.FromByteArray(input);

            Assert.Equal(1, document.SignersCount);
            Assert.True(document.Verify(Encoding.ASCII.GetBytes("content")));
        }

        [Fact]
        public void FromByteArrayRejectsWhatIsNoCms()
        {
            // FromByteArray throws a plain Exception, so the type and the message are both matched
            // exactly.
            var e = Assert.Throws<Exception>(() => SignedDocument.FromByteArray(Encoding.ASCII.GetBytes("no cms")));
            Assert.Equal("invalid CMS", e.Message);
        }

        /// <summary>
        /// As PadesSigner does: the algorithm from the certificate, then PadesLibrary.Sign.
        /// </summary>
        private byte[] Sign(bool timeStamp, byte[] pdf = null)
        {
            var signCert = FromStore(SignSerial);
            AlgorithmManager.DetermineAlgorithmType(signCert);
            var file = new FileDetailDto { Name = "a.pdf", RawData = pdf ?? MakePdf() };
            return new PadesLibrary().Sign(file, signCert, FromStore(AuthSerial), timeStamp ? _standIns.TsaUrl.ToString() : null).RawData;
        }

        /// <summary>
        /// The signature's /Contents, and the bytes that its /ByteRange covers.
        /// </summary>
        private static byte[] Contents(byte[] pdf, out byte[] signedBytes)
        {
            var fields = new PdfReader(pdf).AcroFields;
            var signature = fields.GetSignatureDictionary(fields.GetSignatureNames()[0]);
            var range = signature.GetAsArray(PdfName.Byterange).ArrayList.Select(n => ((PdfNumber)n).IntValue).ToArray();
            // ByteRange is offset, length, offset, length; for example, 0 100 200 50 takes bytes
            // 0-99 and 200-249, leaving /Contents in between.
            signedBytes = pdf.Skip(range[0]).Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();
            return signature.GetAsString(PdfName.Contents).GetOriginalBytes();
        }

        private static string PdfSig(byte[] pdf)
        {
            var file = Path.Combine(NewTempDir(), "signed.pdf");
            File.WriteAllBytes(file, pdf);
            // pdfsig must be on PATH; the file name is quoted in case the temp path contains
            // spaces.
            var psi = new ProcessStartInfo("pdfsig", $"\"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                // The output is read to the end before waiting, so a full pipe cannot block the
                // process.
                p.WaitForExit();
                return output;
            }
        }
    }
}
