/*
 * Registers Swagger document generation and the Swagger UI on the global Web API configuration
 * with a single "v1" API version; the assembly attribute has WebActivatorEx call Register before
 * the application starts.
 */
using System.Web.Http;
using WebActivatorEx;
using OnlineSignerLocal.Host.AppStart;
using Swashbuckle.Application;

[assembly: PreApplicationStartMethod(typeof(SwaggerConfig), "Register")]

namespace OnlineSignerLocal.Host.AppStart
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                   {
                       c.SingleApiVersion("v1", "OnlineSignerLocal.Host");
                   })
                .EnableSwaggerUi(c =>
                   {
                   });
        }
    }
}
