using System;
using System.IO;
using System.Linq;
using System.Net;
using DorreTor.CertificatesBase;
using DorreTor.Ocsp.Client;
using DorreTor.UtilAsn1Codec;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Clients
{
    /// <summary>
    /// OcspClient.QueryOcspServer(CertID) against the OCSP responder stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class OcspClientTests
    {
        const string SignSerial = "5A1B2C3D4E5F6071000000000A11";
        private readonly StandIns _standIns;

        public OcspClientTests(StandIns standIns) => _standIns = standIns;

        static CertID SigningCertificateId() => new CertID(PkiCert("ca"), new CertificateSerialNumber(SignSerial), ObjectId.Sha1);

        [Fact]
        public void SigningCertificateIsGood()
        {
            var response = new OcspClient(_standIns.OcspUrl).QueryOcspServer(SigningCertificateId());

            Assert.Equal(SignSerial, response.Cert.SerialNumber.ToString());
            Assert.Equal(CertificateStatusType.Good, response.RevocationStatus.Status);
        }

        [Fact]
        public void SigningCertificateRevokedInTheIndexIsRevoked()
        {
            var index = Path.Combine(NewTempDir(), "index.txt");
            File.WriteAllLines(index, File.ReadAllLines(PkiFile("index.txt"))
                .Select(line => line.Contains(SignSerial) ? "R" + line.Substring(1).Replace("\t\t", "\t261201000000Z,superseded\t") : line));

            var response = new OcspClient(_standIns.StartOcsp(index)).QueryOcspServer(SigningCertificateId());

            Assert.True(response.RevocationStatus.Revoked);
            Assert.Equal(RevocationReason.Superseded, response.RevocationStatus.Reason);
        }

        [Fact]
        public void ResponderDownEndsInWebException()
        {
            Assert.Throws<WebException>(() => new OcspClient(new Uri("http://127.0.0.1:9/")).QueryOcspServer(SigningCertificateId()));
        }
    }
}
