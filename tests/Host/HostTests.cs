using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Host;
using Xunit;

namespace OnlineSignerLocal.Tests.Host
{
    /// <summary>
    /// The REST API over HTTP, through the pipeline that the host program starts.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class HostTests : IDisposable
    {
        private readonly string _url;

        public HostTests()
        {
            var port = TestSupport.FreePort();
            // Every test starts its own host on a free port, and Dispose stops it.
            HostStartup.StartHosting("http://localhost", port.ToString());
            _url = $"http://localhost:{port}/api/v1/signer/";
        }

        public void Dispose() => HostStartup.StopHosting();

        static (HttpStatusCode Status, JObject Body) Post(string url, object input)
        {
            using (var client = new HttpClient())
            {
                var response = client.PostAsync(url, new StringContent(JObject.FromObject(input).ToString(), Encoding.UTF8, "application/json")).Result;
                // Every answer is parsed as JSON, error answers included.
                return (response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
            }
        }

        [Fact]
        public void SigningCallAnswersWithTheSignedContainer()
        {
            var (status, body) = Post(_url + "basesign", new
            {
                signFormat = "Edoc",
                signCertificateSerialNumber = "5A1B2C3D4E5F6071000000000A11",
                files = new[] { new { name = "a.txt", rawData = Convert.ToBase64String(Encoding.UTF8.GetBytes("text")) } }
            });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)body["isSuccess"]);
            // The Edoc format returns a container whose name ends in .edoc.
            Assert.EndsWith(".edoc", (string)body["output"]["edocFile"]["name"]);
            Assert.NotEmpty(Convert.FromBase64String((string)body["output"]["edocFile"]["rawData"]));
        }

        [Theory]
        [InlineData("http://signing.test", true)]
        [InlineData("http://other.test", false)]
        public void OnlyTheConfiguredWebPageMayCallFromABrowser(string origin, bool allowed)
        {
            // A CORS preflight and a plain GET must both echo the origin back when it is allowed,
            // and must not echo it otherwise.
            using (var client = new HttpClient())
            {
                var preflight = new HttpRequestMessage(HttpMethod.Options, _url + "basesign");
                preflight.Headers.Add("Origin", origin);
                preflight.Headers.Add("Access-Control-Request-Method", "POST");
                var call = new HttpRequestMessage(HttpMethod.Get, _url + "signformats");
                call.Headers.Add("Origin", origin);

                foreach (var request in new[] { preflight, call })
                {
                    var response = client.SendAsync(request).Result;
                    Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) && values.Single() == origin);
                }
            }
        }

        [Fact]
        public void InvalidInputAnswers400WithTheValidatorsMessages()
        {
            // This input breaks two rules, and both validator messages must appear in the one
            // error message.
            var (status, body) = Post(_url + "verify", new { signFormat = "pades", rawData = "" });

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(2, (int)body["error"]["statusCode"]);
            Assert.Contains(Resource.NOTFOUND, (string)body["error"]["message"]);
            Assert.Contains(Resource.NOTEMPTY, (string)body["error"]["message"]);
        }
    }
}
