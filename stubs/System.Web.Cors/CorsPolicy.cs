// Replaces System.Web.Cors.CorsPolicy (package Microsoft.AspNet.Cors) with the members the host
// sets; CorsHandler applies it to responses and answers preflight requests.
using System.Collections.Generic;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyOrigin { get; set; }

        public IList<string> Origins { get; } = new List<string>();

        public bool AllowAnyMethod { get; set; }

        public bool AllowAnyHeader { get; set; }

        public bool SupportsCredentials { get; set; }
    }
}
