// Replaces Owin's IAppBuilder and the UseWebApi / UseCors extensions (packages Owin,
// Microsoft.AspNet.WebApi.Owin, Microsoft.Owin.Cors): the pipeline is a chain of HTTP message
// handlers that WebApp.Start hosts on HttpListener.
using System.Net.Http;
using System.Web.Http;
using Microsoft.Owin.Cors;
using OnlineSignerLocal.Stubs;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Adds a stage to the pipeline; here a stage is an HttpMessageHandler.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Ends the pipeline with Web API running the configuration.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration) => app.Use(new HttpServer(configuration));

        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) =>
            app.Use(new CorsHandler(request => options.PolicyProvider.PolicyResolver(request)));
    }
}
