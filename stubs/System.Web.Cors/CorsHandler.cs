// Part of the CORS replacements (Microsoft.AspNet.Cors, Microsoft.Owin.Cors,
// Microsoft.AspNet.WebApi.Cors): answers preflight requests and adds the CORS headers to
// responses of the origins the policy allows. A header another CORS stage has set already is
// left alone.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;

namespace OnlineSignerLocal.Stubs
{
    internal class CorsHandler : DelegatingHandler
    {
        private readonly Func<HttpRequestMessage, Task<CorsPolicy>> _policy;

        public CorsHandler(Func<HttpRequestMessage, Task<CorsPolicy>> policy)
        {
            _policy = policy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var origin = request.Headers.TryGetValues("Origin", out var origins) ? origins.First() : null;
            if (origin == null)
                return await base.SendAsync(request, cancellationToken);

            var policy = await _policy(request);
            bool preflight = request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method");
            var response = preflight ? new HttpResponseMessage(HttpStatusCode.OK) : await base.SendAsync(request, cancellationToken);
            // A preflight from an origin the policy does not allow still gets 200 OK, only without
            // CORS headers, in this stub; Web API's CorsMessageHandler answers such a preflight
            // with 400 Bad Request.
            if (!(policy.AllowAnyOrigin || policy.Origins.Contains(origin)) || response.Headers.Contains("Access-Control-Allow-Origin"))
                return response;

            response.Headers.Add("Access-Control-Allow-Origin", policy.AllowAnyOrigin && !policy.SupportsCredentials ? "*" : origin);
            if (policy.SupportsCredentials)
                response.Headers.Add("Access-Control-Allow-Credentials", "true");
            if (preflight && policy.AllowAnyMethod)
                response.Headers.Add("Access-Control-Allow-Methods", request.Headers.GetValues("Access-Control-Request-Method"));
            if (preflight && policy.AllowAnyHeader && request.Headers.TryGetValues("Access-Control-Request-Headers", out var headers))
                response.Headers.Add("Access-Control-Allow-Headers", headers);
            return response;
        }
    }
}
