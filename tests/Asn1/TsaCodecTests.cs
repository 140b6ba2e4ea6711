using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Asn1
{
    /// <summary>
    /// TsaRequest read by openssl ts, and replies made by openssl ts -reply decoded by TsaResponse.
    /// </summary>
    public class TsaCodecTests
    {
        static readonly ObjectId Md5 = new ObjectId("1.2.840.113549.2.5");

        static TsaRequest NewRequest(byte[] hash, ObjectId algorithm)
        {
            var imprint = new TsaMessageImprint(hash) { AlgorithmId = algorithm };
            return new TsaRequest(imprint) { CertificateRequired = true };
        }

        /// <summary>
        /// Writes the request, lets openssl reply to it and returns the reply's DER bytes.
        /// </summary>
        static byte[] OpenSslReply(TsaRequest request, out string queryText)
        {
            var dir = NewTempDir();
            var block = new Asn1Block();
            request.Encode(block);
            File.WriteAllBytes(Path.Combine(dir, "req.tsq"), block.GetBuffer());
            queryText = OpenSsl("ts -query -in req.tsq -text", dir);
            OpenSsl($"ts -reply -config {PkiFile("ca.cnf")} -queryfile req.tsq -out resp.tsr", dir);
            return File.ReadAllBytes(Path.Combine(dir, "resp.tsr"));
        }

        static TsaResponse Decode(byte[] bytes)
        {
            var response = new TsaResponse();
            response.Decode(new Asn1Block(bytes, bytes.Length));
            return response;
        }

        [Fact]
        public void RequestEncodesAndGrantedOpenSslReplyDecodes()
        {
            var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            var request = NewRequest(hash, ObjectId.Sha256);

            var response = Decode(OpenSslReply(request, out var queryText));

            Assert.Contains("Hash Algorithm: sha256", queryText);
            Assert.Contains("Certificate required: yes", queryText);
            Assert.Contains(request.Nonce.ToString("X").ToLowerInvariant().TrimStart('0'), queryText.ToLowerInvariant());
            Assert.Equal(TsaResponseType.Granted, response.ResponseType);
            Assert.True(response.Success);
            Assert.Equal(hash, response.SignedData.Imprint.HashedMessage);
            Assert.Equal(ObjectId.Sha256, response.SignedData.Imprint.AlgorithmId);
            Assert.Equal(request.Nonce, response.SignedData.Nonce);
            Assert.InRange(response.SignedData.Time, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
            Assert.NotEmpty(response.SignedData.SerialNumber);
            Assert.Equal(new ObjectId("0.4.0.2023.1.1"), response.SignedData.PolicyId);
            Assert.Contains("CN=OnlineSigner Test TSA", response.SignedData.SignerInfo.SigningCert.Subject);
            Assert.True(response.SignedData.SignerInfo.SignerIdentifier.HasIssuerAndSerialNumber);
        }

        [Fact]
        public void RejectedOpenSslReplyDecodesWithFailure()
        {
            var response = Decode(OpenSslReply(NewRequest(new byte[16], Md5), out _));

            Assert.False(response.Success);
            Assert.Equal(TsaResponseType.Rejection, response.ResponseType);
            Assert.Equal(TsaFailureType.BadAlgorithm, response.FailureType);
            Assert.Contains(response.StatusStrings, s => s.Contains("not supported"));
        }

        /// <summary>
        /// The first commit's rule: CheckSignature knows SHA-1, sha1WithRSA and SHA-256 only, and
        /// OpenSSL names rsaEncryption as the signature algorithm.
        /// </summary>
        [Fact]
        public void CheckSignatureRefusesTheRsaEncryptionAlgorithmOfOpenSslReplies()
        {
            var response = Decode(OpenSslReply(NewRequest(new byte[20], ObjectId.Sha1), out _));

            Assert.Throws<TsaConfigurationException>(() => response.SignedData.CheckSignature());
        }

        [Fact]
        public void MalformedInputEndsInAsn1Exception()
        {
            var reply = OpenSslReply(NewRequest(new byte[32], ObjectId.Sha256), out _);

            // a SET where the reply's SEQUENCE belongs
            var wrongTag = (byte[])reply.Clone();
            wrongTag[0] = 0x31;
            Assert.Throws<Asn1Exception>(() => Decode(wrongTag));
            // the reply cut short: its outer length runs past the data
            Assert.Throws<Asn1Exception>(() => Decode(reply.Take(reply.Length / 2).ToArray()));
            // a length of more bytes than the data holds
            Assert.Throws<Asn1Exception>(() => Decode(new byte[] { 0x30, 0x84, 0x01 }));
        }
    }
}
