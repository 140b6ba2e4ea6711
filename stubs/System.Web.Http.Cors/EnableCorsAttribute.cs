// Replaces System.Web.Http.Cors' EnableCorsAttribute and HttpConfiguration.EnableCors (package
// Microsoft.AspNet.WebApi.Cors): "*" allows any origin, header or method, else origins is a
// comma-separated list of the origins allowed; the policy is applied
// to every response of the configuration, and preflight requests are answered.
using System;
using System.Threading.Tasks;
using System.Web.Cors;
using OnlineSignerLocal.Stubs;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EnableCorsAttribute : Attribute
    {
        internal CorsPolicy Policy { get; }

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Policy = new CorsPolicy { AllowAnyOrigin = origins == "*", AllowAnyHeader = headers == "*", AllowAnyMethod = methods == "*" };
            foreach (var origin in origins.Split(','))
                Policy.Origins.Add(origin.Trim());
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration, Cors.EnableCorsAttribute defaultPolicyProvider) =>
            httpConfiguration.MessageHandlers.Add(new CorsHandler(request => Task.FromResult(defaultPolicyProvider.Policy)));
    }
}
