using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DorreTor.CertificatesBase;
using DorreTor.Ocsp.Client;
using DorreTor.OcspBase;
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
            // The client is also built empty with Server set afterwards, and both ways must reach
            // the same responder.
            Assert.Equal(CertificateStatusType.Good, new OcspClient { Server = _standIns.OcspUrl }.QueryOcspServer(SigningCertificateId()).RevocationStatus.Status);
        }

        [Fact]
        public void SigningCertificateRevokedInTheIndexIsRevoked()
        {
            var index = Path.Combine(NewTempDir(), "index.txt");
            // Only the signing certificate's row changes: its status becomes R, and the empty
            // field between two tabs gets a revocation time and the superseded reason.
            File.WriteAllLines(index, File.ReadAllLines(PkiFile("index.txt"))
                .Select(line => line.Contains(SignSerial) ? "R" + line.Substring(1).Replace("\t\t", "\t261201000000Z,superseded\t") : line));

            // StartOcsp returns the URL of a responder answering from the rewritten index.
            var response = new OcspClient(_standIns.StartOcsp(index)).QueryOcspServer(SigningCertificateId());

            Assert.True(response.RevocationStatus.Revoked);
            Assert.Equal(RevocationReason.Superseded, response.RevocationStatus.Reason);
        }

        /// <summary>
        /// Relays each request to the stand-in and its answer back chunked, typed text/plain on /text.
        /// </summary>
        HttpListener ChunkedRelay()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
            listener.Start();
            // The loop never ends on its own; once the listener is disposed, GetContext throws and
            // the background task stops with that exception.
            Task.Run(() =>
            {
                for (;;)
                {
                    var context = listener.GetContext();
                    var request = new MemoryStream();
                    context.Request.InputStream.CopyTo(request);
                    // The raw request bytes go through the byte-array overload unchanged, and the
                    // raw answer is sent back as it came.
                    var answer = new OcspClient(_standIns.OcspUrl).QueryOcspServer(request.ToArray(), (int)request.Length);
                    context.Response.ContentType = context.Request.Url.AbsolutePath == "/text" ? "text/plain" : "application/ocsp-response";
                    context.Response.SendChunked = true;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void ChunkedAnswerIsReadAfterAnswersOfTheWrongType()
        {
            using (var relay = ChunkedRelay())
            {
                var url = new Uri(relay.Prefixes.First());
                // Three answers typed text/plain are refused before a proper one, so a refused
                // answer must not leave the client unable to query again.
                for (int i = 0; i < 3; i++)
                    Assert.Throws<OcspNetworkException>(() => new OcspClient(new Uri(url, "text")).QueryOcspServer(SigningCertificateId()));

                Assert.Equal(CertificateStatusType.Good, new OcspClient(url).QueryOcspServer(SigningCertificateId()).RevocationStatus.Status);
            }
        }

        [Fact]
        public void ResponderDownEndsInWebException()
        {
            // Assert.Throws needs the exact type, so a failed connection must surface as a bare
            // WebException, not wrapped in OcspNetworkException.
            Assert.Throws<WebException>(() => new OcspClient(new Uri("http://127.0.0.1:9/")).QueryOcspServer(SigningCertificateId()));
        }
    }
}
