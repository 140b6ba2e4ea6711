using System.Collections.Generic;
using System.Linq;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Model.DTOs;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Service.Services.EdocSignerService;
using OnlineSignerLocal.Service.Services.PadesSignerService;
using OnlineSignerLocal.Service.Services.Signer;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Services
{
    /// <summary>
    /// The services as the REST controller calls them, with the card stand-in's certificates, the
    /// test configuration (tests/App.config) and the time-stamp stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class ServiceTests
    {
        const string SignSerial = "5A1B2C3D4E5F6071000000000A11";
        const string AuthSerial = "5A1B2C3D4E5F6071000000000A10";

        /// <summary>
        /// Each content is built from the file's name, so no two files in one call carry the same
        /// bytes.
        /// </summary>
        static List<FileDetailDto> Files(params string[] names) =>
            names.Select(n => new FileDetailDto { Name = n, RawData = System.Text.Encoding.UTF8.GetBytes("content of " + n) }).ToList();

        [Fact]
        public void CertificatesFromStoreAreTheSigningCertificateOnly()
        {
            var result = SignerService.Instance.ReadCertificatesFromStore();

            Assert.Null(result.Error);
            Assert.Equal(new[] { SignSerial }, result.Output.Certificates.Select(c => c.SerialNumber));
        }

        [Fact]
        public void SupportedFormatsAreThoseOfTheRootAndNoneForAnUnknownSerial()
        {
            Assert.Equal(new[] { "Edoc", "Pades" }, SignerService.Instance.GetSupportedFormats(new SignFormatsInput { SerialNumber = SignSerial }).Output.SignFormats);
            // A serial that matches no certificate yields an empty list, not an error.
            Assert.Empty(SignerService.Instance.GetSupportedFormats(new SignFormatsInput { SerialNumber = "0000000000000000000000000000" }).Output.SignFormats);
        }

        [Fact]
        public void SignFormatsAndTsaClientsAreTheEnumNames()
        {
            Assert.Equal(new[] { "Edoc", "Pades" }, SignerService.Instance.SignFormats().Output.SignFormats);
            Assert.Equal(new[] { "Default" }, SignerService.Instance.TsaClients().Output.TsaClients);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Default")]
        public void EdocIsSignedVerifiedAndUnpacked(string tsaClientName)
        {
            var signed = EdocSignerService.Instance.Sign(new EdocSignInput { SignCertificateSerialNumber = SignSerial, Files = Files("a.txt", "b.xml"), TsaClientName = tsaClientName });
            Assert.Null(signed.Error);

            var verified = EdocSignerService.Instance.Verify(new EdocVerifyInput { RawData = signed.Output.EdocFile.RawData }).Output.Result;
            var files = EdocSignerService.Instance.GetFiles(new EdocFilesInput { RawData = signed.Output.EdocFile.RawData }).Output.Files;

            Assert.EndsWith(".edoc", signed.Output.EdocFile.Name);
            Assert.Equal("VALID", verified.AllStatus);
            // Single() requires exactly one signature. The time-stamp check appears, and is VALID,
            // only when a TSA client name is given; null means no time stamp.
            Assert.Equal(tsaClientName != null, verified.ActionBase.Single().ActionBase.Any(a => a.Id == "TimeStampSignature" && a.Result.Status == "VALID"));
            Assert.Equal(new[] { "a.txt", "b.xml" }, files.Select(f => f.Name).OrderBy(n => n));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Default")]
        public void PadesIsSignedVerifiedAndUnpacked(string tsaClientName)
        {
            var signed = PadesSignerService.Instance.Sign(new PadesSignInput { SignCertificateSerialNumber = SignSerial, Files = new List<FileDetailDto> { new FileDetailDto { Name = "a.pdf", RawData = MakePdf() } }, TsaClientName = tsaClientName });
            Assert.Null(signed.Error);
            var pdf = signed.Output.PadesFile.RawData;

            var verified = PadesSignerService.Instance.Verify(new PadesVerifyInput { RawData = pdf }).Output.Result;
            var files = PadesSignerService.Instance.GetFiles(new PadesFilesInput { RawData = pdf }).Output.Files;

            Assert.Equal("VALID", verified.AllStatus);
            Assert.Equal(tsaClientName != null, verified.ActionBase.Single().ActionBase.Any(a => a.Id == "TimeStamp" && a.Result.Status == "VALID"));
            // For PAdES the unpacked file is the signed PDF itself, byte for byte.
            Assert.Equal(pdf, files.Single().RawData);
        }

        [Fact]
        public void PdfWithoutSignatureOrWithAChangedByteIsInvalid()
        {
            var signed = PadesSignerService.Instance.Sign(new PadesSignInput { SignCertificateSerialNumber = SignSerial, Files = new List<FileDetailDto> { new FileDetailDto { Name = "a.pdf", RawData = MakePdf() } } });
            var changed = signed.Output.PadesFile.RawData;
            // Flips the lowest bit of a byte near the end of the signed file. That byte is inside
            // the signed data, so the SignatureValue check must fail rather than the file failing
            // to parse.
            changed[changed.Length - 10] ^= 1;

            // An unsigned PDF gives INVALID instead of an error.
            Assert.Equal("INVALID", PadesSignerService.Instance.Verify(new PadesVerifyInput { RawData = MakePdf() }).Output.Result.AllStatus);
            var verified = PadesSignerService.Instance.Verify(new PadesVerifyInput { RawData = changed }).Output.Result;
            Assert.Equal("INVALID", verified.AllStatus);
            Assert.Equal("INVALID", verified.ActionBase.Single().ActionBase.Single(a => a.Id == "SignatureValue").Result.Status);
        }

        [Fact]
        public void UnknownSerialIsCertificatesNotFound()
        {
            var result = EdocSignerService.Instance.Sign(new EdocSignInput { SignCertificateSerialNumber = "0000000000000000000000000000", Files = Files("a.txt") });

            Assert.Equal(HttpStatusCodes.VALIDATION, result.Error.HttpStatusCode);
            Assert.Equal(StatusCodes.CertificatesNotFound, result.Error.StatusCode);
        }

        [Fact]
        public void SignWhileAnotherIsInProgressIsRefused()
        {
            // The flag is set directly on the shared instance. The finally block clears it again
            // so other tests in the collection are not refused.
            SignerService.Instance.IsInProcess = true;
            try
            {
                // The empty file list is never reached: the busy check must come first, or the
                // result would be UnknownError as in the test below.
                var result = PadesSignerService.Instance.Sign(new PadesSignInput { SignCertificateSerialNumber = SignSerial, Files = new List<FileDetailDto>() });

                Assert.Equal(HttpStatusCodes.VALIDATION, result.Error.HttpStatusCode);
                Assert.Equal(StatusCodes.IsInProcess, result.Error.StatusCode);
            }
            finally
            {
                SignerService.Instance.IsInProcess = false;
            }
        }

        [Fact]
        public void FailureInsideASignIsUnknownErrorAndFreesTheService()
        {
            // no file to sign: the manager's First() throws
            var result = EdocSignerService.Instance.Sign(new EdocSignInput { SignCertificateSerialNumber = SignSerial, Files = new List<FileDetailDto>() });

            Assert.Equal(HttpStatusCodes.INTERNAL, result.Error.HttpStatusCode);
            Assert.Equal(StatusCodes.UnknownError, result.Error.StatusCode);
            // The service must clear its busy flag even when signing throws, or every later sign
            // would be refused.
            Assert.False(SignerService.Instance.IsInProcess);
        }
    }
}
