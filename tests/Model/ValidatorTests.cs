using System.Collections.Generic;
using System.Linq;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model.DTOs;
using OnlineSignerLocal.Model.Inputs;
using Xunit;

namespace OnlineSignerLocal.Tests.Model
{
    /// <summary>
    /// The sign request validator's rules and messages (the resource texts of Common).
    /// </summary>
    public class ValidatorTests
    {
        /// <summary>
        /// This input passes every rule; each bad case changes one field of a fresh copy.
        /// </summary>
        static FullSignInput GoodInput() => new FullSignInput
        {
            SignFormat = "Pades",
            TsaClientName = "Default",
            SignCertificateSerialNumber = "5A1B2C3D4E5F6071000000000A11",
            Files = new List<FileDetailDto> { new FileDetailDto { Name = "a.pdf", RawData = new byte[] { 1 } } }
        };

        [Fact]
        public void GoodSignRequestIsValid()
        {
            Assert.True(new FullSignInputValidator().Validate(GoodInput()).IsValid);
        }

        public static IEnumerable<object[]> BadInputs()
        {
            yield return Case(i => i.SignFormat = "", Resource.NOTEMPTY);
            // 27 characters, one short of the 28 the serial must have.
            yield return Case(i => i.SignCertificateSerialNumber = "5A1B2C3D4E5F6071000000000A1", string.Format(Resource.LENGTHMUSTBE, "SignCertificateSerialNumber", 28));
            // A second file named a.pdf.
            yield return Case(i => i.Files.Add(new FileDetailDto { Name = "a.pdf", RawData = new byte[] { 2 } }), Resource.SAMENAMES);
            // b.edoc, added next to a.pdf, is refused for its extension.
            yield return Case(i => i.Files.Add(new FileDetailDto { Name = "b.edoc", RawData = new byte[] { 2 } }), Resource.INVALIDEXTENSION);
            yield return Case(i => i.Files[0].Name = "a/b.pdf", Resource.ISINVALID);
            // Messages are compared exactly, so this one carries the property name formatted in,
            // unlike the bare NOTEMPTY for SignFormat.
            yield return Case(i => i.Files[0].Name = null, string.Format(Resource.NOTEMPTY, "Name"));
        }

        /// <summary>
        /// Each change is a delegate, so it applies to the fresh input that GoodInput builds for
        /// its case.
        /// </summary>
        static object[] Case(System.Action<FullSignInput> change, string message) => new object[] { change, message };

        [Theory]
        [MemberData(nameof(BadInputs))]
        public void BadSignRequestIsRejectedWithItsMessage(System.Action<FullSignInput> change, string message)
        {
            var input = GoodInput();
            change(input);

            var result = new FullSignInputValidator().Validate(input);

            Assert.False(result.IsValid);
            Assert.Contains(message, result.Errors.Select(e => e.ErrorMessage));
        }
    }
}
