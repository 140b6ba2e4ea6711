// Replaces Microsoft.Owin.Cors' CorsOptions and CorsPolicyProvider (package Microsoft.Owin.Cors):
// the policy that the CORS stage of the pipeline resolves for each request.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public CorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsPolicyProvider
    {
        public Func<HttpRequestMessage, Task<CorsPolicy>> PolicyResolver { get; set; }
    }
}
