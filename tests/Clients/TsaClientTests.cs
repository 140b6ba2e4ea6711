using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DorreTor.Tsa.Client;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;
using Xunit;

namespace OnlineSignerLocal.Tests.Clients
{
    /// <summary>
    /// TsaClient's three queries against the time-stamp server stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class TsaClientTests
    {
        private readonly StandIns _standIns;

        public TsaClientTests(StandIns standIns) => _standIns = standIns;

        [Theory]
        [InlineData(nameof(TsaClient.QueryTsaServer))]
        [InlineData(nameof(TsaClient.GetTsaResponse))]
        [InlineData(nameof(TsaClient.QueryTsaServerSHA2))]
        public void QueryIsGrantedWithTheImprintAndNonce(string query)
        {
            // Hashing a fresh GUID gives a different imprint on every run, so the echoed imprint
            // belongs to this request.
            var hash = SHA256.Create().ComputeHash(Guid.NewGuid().ToByteArray());
            var request = new TsaRequest(new TsaMessageImprint(hash) { AlgorithmId = ObjectId.Sha256 });
            var client = new TsaClient(_standIns.TsaUrl);

            // The theory's string picks the method by its nameof value; any other string falls
            // through to QueryTsaServerSHA2.
            var response = query == nameof(TsaClient.QueryTsaServer) ? client.QueryTsaServer(request)
                : query == nameof(TsaClient.GetTsaResponse) ? client.GetTsaResponse(request)
                : client.QueryTsaServerSHA2(request);

            Assert.Equal(TsaResponseType.Granted, response.ResponseType);
            Assert.Equal(hash, response.SignedData.Imprint.HashedMessage);
            Assert.Equal(request.Nonce, response.SignedData.Nonce);
        }

        /// <summary>
        /// A client made without a server and given one later; each query releases its connection,
        /// so more queries than the connections to one host all get their answers.
        /// </summary>
        [Fact]
        public void ClientGivenItsServerLaterAnswersRepeatedQueries()
        {
            var client = new TsaClient { Server = _standIns.TsaUrl };
            var request = new TsaRequest(new TsaMessageImprint(new byte[20]) { AlgorithmId = ObjectId.Sha1 });

            // The four queries run one after another on one client inside Task.Run, so a query
            // that never releases its connection shows as a failure after the 60-second wait
            // instead of a hung test.
            var queries = Task.Run(() => Enumerable.Range(0, 4).Select(_ => client.QueryTsaServer(request).ResponseType).ToList());

            Assert.True(queries.Wait(TimeSpan.FromSeconds(60)));
            Assert.All(queries.Result, type => Assert.Equal(TsaResponseType.Granted, type));
        }

        [Fact]
        public void UnsupportedDigestIsRejected()
        {
            var md5 = new ObjectId("1.2.840.113549.2.5");
            var request = new TsaRequest(new TsaMessageImprint(new byte[16]) { AlgorithmId = md5 });

            var response = new TsaClient(_standIns.TsaUrl).QueryTsaServer(request);

            Assert.False(response.Success);
            Assert.Equal(TsaFailureType.BadAlgorithm, response.FailureType);
        }
    }
}
