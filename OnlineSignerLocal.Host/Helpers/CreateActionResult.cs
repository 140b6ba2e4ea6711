/*
 * Web API action result that writes a LogicResult into the response for the current request,
 * taking the HTTP status from the result's error.
 */
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Outputs;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace OnlineSignerLocal.Host.Helpers
{
    public class CreateActionResult<TOutput> : IHttpActionResult where TOutput : Output
    {
        private readonly HttpStatusCode _statusCode;
        private readonly LogicResult<TOutput> _result;
        private readonly HttpRequestMessage _request;

        public CreateActionResult(LogicResult<TOutput> result, HttpRequestMessage request)
        {
            _result = result;
            _request = request;

            // A result with no Error maps to 200 OK; otherwise the error's HttpStatusCode number
            // is cast directly to the response status.
            _statusCode = result.Error != null ? (HttpStatusCode)result.Error.HttpStatusCode : HttpStatusCode.OK;
        }

        public HttpResponseMessage CreateResponse(HttpStatusCode statusCode, LogicResult<TOutput> result)
            => _request.CreateResponse(statusCode, result);

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            => Task.FromResult(CreateResponse(_statusCode, _result));
    }
}
