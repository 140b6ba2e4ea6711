/*
 * Checks the time-stamp codec against openssl ts. OpenSslReply encodes a TsaRequest into a temp
 * directory, keeps openssl's text dump of it and returns openssl's reply made from the test PKI
 * config, which Decode parses into a TsaResponse. The tests compare fields on both sides, decode
 * hand-made status-only replies, check token signatures in both directions, and feed broken DER.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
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
            // CertificateRequired asks the TSA to embed its certificate, which the granted test
            // reads back as SigningCert.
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
            // openssl ts -reply writes a response file even when it rejects the request, which the
            // MD5 test relies on.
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
            // The imprint is a real SHA-256 digest, so its length matches the algorithm named with
            // it.
            var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            var request = NewRequest(hash, ObjectId.Sha256);

            var response = Decode(OpenSslReply(request, out var queryText));

            Assert.Contains("Hash Algorithm: sha256", queryText);
            Assert.Contains("Certificate required: yes", queryText);
            // The nonce is matched by its hex digits without leading zeros, both sides lowercased,
            // because openssl's dump prints it in hex.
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
        public void RequestCarriesTheImprintAlgorithmAndThePolicy()
        {
            var sha512 = new[] { 2, 16, 840, 1, 101, 3, 4, 2, 3 };
            // No policy is set on this request, yet openssl's dump lists one, so TsaRequest adds a
            // default; the algorithm is given as integer arcs to exercise that constructor.
            var request = new TsaRequest(new TsaMessageImprint(new byte[64], sha512));

            var response = Decode(OpenSslReply(request, out var queryText));

            Assert.Contains("Hash Algorithm: sha512", queryText);
            Assert.Contains("Policy OID: 0.4.0.2023.1.1", queryText);
            Assert.Equal(new ObjectId(sha512), response.SignedData.Imprint.AlgorithmId);
        }

        /// <summary>
        /// A status with no failure information: waiting, and a rejection with only its text.
        /// </summary>
        [Theory]
        [InlineData(TsaResponseType.Waiting, "30053003020103")]
        [InlineData(TsaResponseType.Rejection, "300A300802010230030C0178")]
        public void StatusWithoutFailureInfoDecodes(TsaResponseType type, string hex)
        {
            // The hex string is cut into two-digit pairs, each parsed as one byte, so the
            // status-only DER reaches Decode as written.
            var response = Decode(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());

            Assert.Equal(type, response.ResponseType);
            // FailureType stays at its zero default when the status carries no failure info.
            Assert.Equal((TsaFailureType)0, response.FailureType);
        }

        [Fact]
        public void RejectedOpenSslReplyDecodesWithFailure()
        {
            // openssl refuses a 16-byte imprint tagged MD5, giving a rejection whose failure info
            // reads as BadAlgorithm and whose status text says the algorithm is not supported.
            var response = Decode(OpenSslReply(NewRequest(new byte[16], Md5), out _));

            Assert.False(response.Success);
            Assert.Equal(TsaResponseType.Rejection, response.ResponseType);
            Assert.Equal(TsaFailureType.BadAlgorithm, response.FailureType);
            Assert.Contains(response.StatusStrings, s => s.Contains("not supported"));
        }

        /// <summary>
        /// CheckSignature hashes with the signer's digest algorithm, so OpenSSL's rsaEncryption
        /// signatures check.
        /// </summary>
        [Fact]
        public void CheckSignatureAcceptsOpenSslReplies()
        {
            var response = Decode(OpenSslReply(NewRequest(new byte[20], ObjectId.Sha1), out _));

            Assert.True(response.SignedData.CheckSignature());
        }

        /// <summary>
        /// Two tokens signed with one certificate object, each verified by BouncyCastle.
        /// </summary>
        [Fact]
        public void TokensSignedWithOneCertificateVerify()
        {
            // FromStore looks the certificate up by serial once, so both iterations sign with the
            // same certificate object, the case the loop tests.
            var cert = FromStore("5A1B2C3D4E5F6071000000000A11");
            for (var i = 0; i < 2; i++)
            {
                var data = new TsaSignedData { Imprint = new TsaMessageImprint(new byte[20]) };
                data.SignerInfo.SigningCert = cert;
                data.SignerInfo.Digest.AlgorithmId = ObjectId.Sha1;
                var block = new Asn1Block();
                data.Encode(block);

                // The encoded SignedData is wrapped in a CMS ContentInfo for BouncyCastle; exactly
                // one signer must be present, and it is verified against the certificate re-read
                // by BouncyCastle.
                var signer = new CmsSignedData(new Org.BouncyCastle.Asn1.Cms.ContentInfo(PkcsObjectIdentifiers.SignedData,
                    Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(block.GetBuffer()))).GetSignerInfos().GetSigners().Single();
                Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(cert.RawData)));
            }
        }

        [Fact]
        public void MalformedInputEndsInAsn1Exception()
        {
            // A genuine reply is the base for the first two cases, so each exception comes only
            // from the one change made to it.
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
