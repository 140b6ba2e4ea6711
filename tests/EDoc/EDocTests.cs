/*
 * Exercises the eDoc library end to end. Sign packs the sample files into a container or adds a
 * second signature to one, Verify runs VerifyAll, and ChangeEntry rewrites one zip entry to tamper
 * with a signed container. Invalid reduces a signature's checks to the failed ones, and further
 * tests probe EDoc directly for file-name rules, non-containers and a failed time stamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using AlgorithmManagerLayer;
using DorreTor.eDocLib;
using OnlineSignerLocal.Core.Logics;
using OnlineSignerLocal.Model.DTOs;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.EDoc
{
    /// <summary>
    /// eDoc containers through EdocManager and EdocLibrary, signed with the
    /// card stand-in's certificates and time-stamped by the time-stamp server stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class EDocTests
    {
        static readonly X509Certificate2 SignCertificate = FromStore("5A1B2C3D4E5F6071000000000A11");
        static readonly X509Certificate2 AuthCertificate = FromStore("5A1B2C3D4E5F6071000000000A10");
        /// <summary>
        /// The second name has non-ASCII letters and a space, so entry naming is checked beyond
        /// plain ASCII.
        /// </summary>
        static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            ["contract.txt"] = Encoding.UTF8.GetBytes("The parties agree."),
            ["qərar 1.pdf"] = Encoding.UTF8.GetBytes("%PDF-1.4 not really")
        };

        private readonly StandIns _standIns;

        public EDocTests(StandIns standIns) => _standIns = standIns;

        /// <summary>
        /// As EdocSigner does: the algorithm from the certificate, then EdocManager.Sign, which
        /// opens a lone .edoc and adds a signature to it, or packs the files into a new container.
        /// </summary>
        static byte[] Sign(byte[] edoc, string timeStampUrl = null)
        {
            AlgorithmManager.DetermineAlgorithmType(SignCertificate);
            // Without a container the sample files go in under their own names; with one, the
            // container is the only file, named signed.edoc.
            var files = edoc == null
                ? Files.Select(file => new FileDetailDto { Name = file.Key, RawData = file.Value }).ToList()
                : new List<FileDetailDto> { new FileDetailDto { Name = "signed.edoc", RawData = edoc } };
            return new EdocManager().Sign(files, SignCertificate, AuthCertificate, timeStampUrl).RawData;
        }

        static EdocVerificationMappedDto Verify(byte[] edoc) => new EdocManager().VerifyAll(edoc);

        /// <summary>
        /// Each failed check becomes its Id and Object joined by a space, the form the theory data
        /// below is written in.
        /// </summary>
        static IEnumerable<string> Invalid(ActionBaseMappedDto signature) =>
            signature.ActionBase.Where(check => check.Result.Status == "INVALID").Select(check => check.Id + " " + check.Object);

        static byte[] ChangeEntry(byte[] edoc, string entryName, Func<byte[], byte[]> change)
        {
            // The bytes go into an expandable stream because Update mode rewrites and may grow the
            // archive; leaveOpen keeps the stream readable after the archive is disposed, which is
            // when it writes its changes.
            var stream = new MemoryStream();
            stream.Write(edoc, 0, edoc.Length);
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                var entry = zip.GetEntry(entryName);
                var bytes = new MemoryStream();
                using (var read = entry.Open())
                    read.CopyTo(bytes);
                entry.Delete();
                var changed = change(bytes.ToArray());
                using (var write = zip.CreateEntry(entryName).Open())
                    write.Write(changed, 0, changed.Length);
            }
            return stream.ToArray();
        }

        [Fact]
        public void SignedFilesVerifyValidAndComeBackUnchanged()
        {
            var edoc = Sign(null);

            var report = Verify(edoc);
            Assert.Equal("VALID", report.AllStatus);
            var signature = Assert.Single(report.ActionBase);
            Assert.Equal("S1", signature.Object);
            // One SignatureValue, SigningCertificate and SignedProperties check, then one
            // FileDigest per file, two for the two sample files.
            Assert.Equal(new[] { "SignatureValue", "SigningCertificate", "SignedProperties", "FileDigest", "FileDigest" },
                signature.ActionBase.Select(check => check.Id));
            Assert.Empty(Invalid(signature));

            // Files come back byte for byte under their original names, including the non-ASCII
            // one.
            Assert.Equal(Files, new EdocManager().GetFiles(edoc).ToDictionary(file => file.Name, file => file.RawData));
        }

        [Fact]
        public void SecondSignatureWithTimeStampVerifiesValid()
        {
            var edoc = Sign(Sign(null), _standIns.TsaUrl.ToString());

            var report = Verify(edoc);
            Assert.True(report.AllStatus == "VALID", report.Description);
            Assert.Equal(new[] { "S1", "S2" }, report.ActionBase.Select(signature => signature.Object));
            Assert.DoesNotContain(report.ActionBase[0].ActionBase, check => check.Id.StartsWith("TimeStamp"));
            Assert.Equal(new[] { "TimeStampImprint", "TimeStampSignature" },
                report.ActionBase[1].ActionBase.Select(check => check.Id).Where(id => id.StartsWith("TimeStamp")));
            Assert.Empty(Invalid(report.ActionBase[1]));
        }

        [Fact]
        public void ChangedFileMakesTheContainerInvalidAndIsNamed()
        {
            // Appending a zero byte to one file must fail only that file's digest check.
            var edoc = ChangeEntry(Sign(null), "files/contract.txt", bytes => bytes.Concat(new byte[] { 0 }).ToArray());

            var report = Verify(edoc);
            Assert.Equal("INVALID", report.AllStatus);
            Assert.Contains("S1 FileDigest contract.txt", report.Description);
            Assert.Equal(new[] { "FileDigest contract.txt" }, Invalid(report.ActionBase[0]));
        }

        [Theory]
        [InlineData("SignatureValue", new[] { "SignatureValue S2", "TimeStampImprint S2" })]
        [InlineData("SigningTime", new[] { "SignedProperties S2" })]
        [InlineData("EncapsulatedTimeStamp", new[] { "TimeStampSignature S2" })]
        public void ChangedSignatureFailsTheChecksOverTheChangedPart(string element, string[] failedChecks)
        {
            var edoc = Sign(Sign(null), _standIns.TsaUrl.ToString());
            // Only the second signature's XML is edited, so the first signature must still pass
            // all its checks.
            edoc = ChangeEntry(edoc, "signatures/signature2.xml", bytes =>
            {
                // PreserveWhitespace keeps the whitespace as loaded, so the edit stays the only
                // change to the signed XML.
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(Encoding.UTF8.GetString(bytes));
                // The "*" namespace matches the element by local name in any namespace; only the
                // first match is changed.
                var node = doc.GetElementsByTagName(element, "*")[0];
                // Base64 values get the low bit of their last byte flipped; SigningTime, a
                // date-time text, is replaced by a fixed earlier time.
                var value = element == "SigningTime" ? null : Convert.FromBase64String(node.InnerText);
                if (value != null)
                    value[value.Length - 1] ^= 1;
                node.InnerText = value == null ? "2000-01-01T00:00:00Z" : Convert.ToBase64String(value);
                return Encoding.UTF8.GetBytes(doc.OuterXml);
            });

            var report = Verify(edoc);
            Assert.Equal("INVALID", report.AllStatus);
            Assert.Empty(Invalid(report.ActionBase[0]));
            // A changed SignatureValue also breaks the time-stamp imprint computed over it, while
            // a changed SigningTime breaks only SignedProperties and a changed token only its
            // signature check.
            Assert.Equal(failedChecks, Invalid(report.ActionBase[1]));
        }

        [Fact]
        public void AddFileRefusesWhatCannotGoIn()
        {
            var library = new DorreTor.eDocLib.EDoc(new OpenXMLFileProvider());
            Assert.True(library.AddFile(new byte[1], "a.txt"));
            // Names are refused when they differ from an existing one only by case, are empty, are
            // .. or reach outside with ../ or a backslash.
            Assert.False(library.AddFile(new byte[1], "A.TXT"));
            Assert.False(library.AddFile(new byte[1], ""));
            Assert.False(library.AddFile(new byte[1], ".."));
            Assert.False(library.AddFile(new byte[1], "../b.txt"));
            Assert.False(library.AddFile(new byte[1], "dir\\b.txt"));

            library.Open(Sign(null));
            // Once a signed container is opened, adding files is refused.
            Assert.False(library.AddFile(new byte[1], "b.txt"));
        }

        [Fact]
        public void UnreachableTimeStampServerLeavesTheContainerUnsigned()
        {
            AlgorithmManager.DetermineAlgorithmType(SignCertificate);
            var library = new DorreTor.eDocLib.EDoc(new OpenXMLFileProvider());
            library.AddFile(new byte[1], "a.txt");

            // With level BEST and a time-stamp URL on a local port that does not answer, signing
            // ends in an Error status and leaves no signature behind.
            var result = library.Sign(new SignatureOptions { SigningCertificate = SignCertificate, Level = SignatureLevel.BEST },
                new SignatureProperties(SignatureType.General), "http://127.0.0.1:1/");

            Assert.Equal(ActionStatus.Error, result.Status);
            Assert.Empty(library.GetSignatures());
        }

        [Fact]
        public void OpenRefusesWhatIsNotAContainer()
        {
            var library = new DorreTor.eDocLib.EDoc(new OpenXMLFileProvider());
            Assert.Throws<EDocException>(() => library.Open(Encoding.UTF8.GetBytes("not a zip")));
        }

        [Fact]
        public void PrivateKeyIsUsableOnlyWhenTheCertificateHasOne()
        {
            Assert.True(SignatureHelper.HasUsablePrivateKey(SignCertificate));
            Assert.False(SignatureHelper.HasUsablePrivateKey(PkiCert("ca")));
        }
    }
}
