/*
 * Round-trips OCSP data between the codec classes and the openssl command line, each test in its
 * own temp directory. EncodeRequest builds DER requests for certificates of the test CA, and
 * openssl prints one back. OpenSslResponse rewrites the PKI index so only the authentication
 * certificate is revoked, then has openssl answer a three-certificate request for OcspResponse to
 * decode, also in tampered and certificate-less forms. The last test reverses the roles: the codec
 * signs and openssl verifies.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DorreTor.CertificatesBase;
using DorreTor.OcspBase;
using DorreTor.UtilAsn1Codec;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Asn1
{
    /// <summary>
    /// OcspRequest and OcspResponse against Debian's openssl: a request the parts encode is read by
    /// openssl ocsp, and a response openssl makes from a CA index is decoded by the parts.
    /// </summary>
    public class OcspCodecTests
    {
        /// <summary>
        /// SignSerial and AuthSerial have rows in the PKI index; UnknownSerial has none, so openssl
        /// answers it as unknown.
        /// </summary>
        const string SignSerial = "5A1B2C3D4E5F6071000000000A11";
        const string AuthSerial = "5A1B2C3D4E5F6071000000000A10";
        const string UnknownSerial = "7777";

        static byte[] EncodeRequest(params string[] serials)
        {
            var request = new OcspRequest();
            var ca = PkiCert("ca");
            // Every CertID names the CA certificate as issuer and uses SHA-1, which is why
            // openssl's dump shows sha1.
            request.Certs.AddRange(serials.Select(s => new CertID(ca, new CertificateSerialNumber(s), ObjectId.Sha1)));
            var block = new Asn1Block();
            request.Encode(block);
            return block.GetBuffer();
        }

        [Fact]
        public void EncodedRequestIsReadByOpenSsl()
        {
            var dir = NewTempDir();
            File.WriteAllBytes(Path.Combine(dir, "req.der"), EncodeRequest(SignSerial, AuthSerial));

            var text = OpenSsl("ocsp -reqin req.der -req_text", dir);

            Assert.Contains("Serial Number: " + SignSerial, text);
            Assert.Contains("Serial Number: " + AuthSerial, text);
            Assert.Contains("Hash Algorithm: sha1", text);
        }

        /// <summary>
        /// openssl answers the request from an index where the authentication certificate is
        /// revoked; returns the DER response.
        /// </summary>
        static byte[] OpenSslResponse(string dir, string options = "-resp_key_id")
        {
            // The index is tab-separated in openssl's ca format with status first, the revocation
            // field third and the serial fourth; every row is rewritten, so statuses from the
            // source file do not matter.
            var index = File.ReadAllLines(PkiFile("index.txt")).Select(line =>
            {
                var f = line.Split('\t');
                // The revocation field holds time and reason together, which the decode test reads
                // back as RevocationTime and KeyCompromise.
                if (f[3] == AuthSerial) { f[0] = "R"; f[2] = "260101000000Z,keyCompromise"; }
                else f[0] = "V";
                return string.Join("\t", f);
            });
            File.WriteAllLines(Path.Combine(dir, "index.txt"), index);
            File.WriteAllBytes(Path.Combine(dir, "req.der"), EncodeRequest(SignSerial, AuthSerial, UnknownSerial));
            // -resp_key_id identifies the responder by key hash; callers replace the option set,
            // and leaving it out makes openssl name the responder instead.
            OpenSsl($"ocsp -index index.txt -CA {PkiFile("ca.crt")} -rsigner {PkiFile("ocsp.crt")} -rkey {PkiFile("ocsp.key")} " +
                    $"{options} -ndays 1 -reqin req.der -respout resp.der", dir);
            return File.ReadAllBytes(Path.Combine(dir, "resp.der"));
        }

        [Fact]
        public void OpenSslResponseDecodesWithStatusesAndCheckedSignature()
        {
            var bytes = OpenSslResponse(NewTempDir());
            var response = new OcspResponse();

            response.Decode(new Asn1Block(bytes, bytes.Length));

            Assert.Equal(OcspResponseType.Good, response.Status);
            Assert.Contains("OCSP Responder", response.SigningCert.Subject);
            // Single responses come back in request order, so Certs[0], [1] and [2] line up with
            // the three serials encoded above.
            Assert.Equal(new[] { SignSerial, AuthSerial, UnknownSerial }, response.Certs.Select(c => c.Cert.SerialNumber.ToString()));
            Assert.Equal(CertificateStatusType.Good, response.Certs[0].RevocationStatus.Status);
            Assert.Equal(CertificateStatusType.Revoked, response.Certs[1].RevocationStatus.Status);
            Assert.Equal(RevocationReason.KeyCompromise, response.Certs[1].RevocationStatus.Reason);
            Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), response.Certs[1].RevocationStatus.RevocationTime);
            Assert.Equal(CertificateStatusType.Unknown, response.Certs[2].RevocationStatus.Status);
            // NextUpdate comes from -ndays 1, so it lies ahead of the current time.
            Assert.True(response.Certs[0].NextUpdate > DateTime.UtcNow);
        }

        [Fact]
        public void ResponseWithAChangedSignedByteIsRejected()
        {
            var bytes = OpenSslResponse(NewTempDir());
            // The first occurrence of the serial's encoding lies in the responses the signature
            // covers, so flipping the low bit of its last byte must fail the signature check.
            var serial = new CertificateSerialNumber(SignSerial).GetBytes();
            int at = IndexOf(bytes, serial);
            bytes[at + serial.Length - 1] ^= 1;

            Assert.Throws<OcspDataException>(() => new OcspResponse().Decode(new Asn1Block(bytes, bytes.Length)));
        }

        [Fact]
        public void OpenSslResponsesByNameWithSha512OrWithoutCertificateAreCheckedAgainstTheirSigner()
        {
            // Without -resp_key_id the responder is identified by name, so ResponderName carries
            // its subject, and -rmd sha512 changes the signature digest.
            var byName = OpenSslResponse(NewTempDir(), "-rmd sha512");
            var response = new OcspResponse();
            response.Decode(new Asn1Block(byName, byName.Length));
            Assert.Contains("OCSP Responder", response.ResponderName);

            // A response without embedded certificates has nothing to check its signature against,
            // so decoding throws until the responder certificate is given to the constructor.
            var noCerts = OpenSslResponse(NewTempDir(), "-resp_key_id -resp_no_certs");
            Assert.Throws<OcspDataException>(() => new OcspResponse().Decode(new Asn1Block(noCerts, noCerts.Length)));
            new OcspResponse(PkiCert("ocsp")).Decode(new Asn1Block(noCerts, noCerts.Length));
        }

        /// <summary>
        /// Two signers in one process, each response encoded, changed and encoded again.
        /// </summary>
        [Theory]
        [InlineData("ca", "1.2.840.113549.1.1.13")]
        [InlineData("ocsp", "1.2.840.113549.1.1.11")]
        public void ResponseEncodedAgainAfterAChangeIsVerifiedByOpenSsl(string signer, string algorithm)
        {
            var dir = NewTempDir();
            OpenSsl($"pkcs12 -export -in {signer}.crt -inkey {signer}.key -out {dir}/signer.pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            var response = new OcspResponse(new X509Certificate2(Path.Combine(dir, "signer.pfx"), "x")) { SignatureAlgorithm = new ObjectId(algorithm) };
            // Each pass adds one more single response and encodes the whole response again over
            // resp.der, so openssl checks a response re-encoded after a change.
            foreach (var serial in new[] { SignSerial, AuthSerial })
            {
                response.Certs.Add(new OcspCertificateResponse(new CertID(PkiCert("ca"), new CertificateSerialNumber(serial), ObjectId.Sha1), new CertificateStatus(CertificateStatusType.Good)));
                var block = new Asn1Block();
                response.Encode(block);
                File.WriteAllBytes(Path.Combine(dir, "resp.der"), block.GetBuffer());
            }

            Assert.Contains("Response verify OK", OpenSsl($"ocsp -respin resp.der -CAfile {PkiFile("ca.crt")}", dir));
        }

        /// <summary>
        /// Compares the needle at every offset and returns the first match; an empty needle matches
        /// at 0, and an absent or longer needle throws.
        /// </summary>
        internal static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
                if (haystack.Skip(i).Take(needle.Length).SequenceEqual(needle))
                    return i;
            throw new InvalidOperationException("not found");
        }
    }
}
