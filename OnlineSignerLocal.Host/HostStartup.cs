/*
 * Runs the OWIN self-hosted Web API. StartHosting starts WebApp with this class as its startup,
 * and OWIN then calls Configuration to add CORS and Web API to the pipeline. StopHosting disposes
 * the server and the configuration, and a static state field tracks whether a server is running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Owin;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Helpers;
using OnlineSignerLocal.Host.Configurations;
using LogManager;

namespace OnlineSignerLocal.Host
{
    public class HostStartup
    {
        private static ExtendHttpSelfHostConfiguration _hostConfiguration;
        private static IDisposable _server;
        /// <summary>
        /// The options are built lazily and only once, but the resolver reads AllowedOrigins on
        /// each request; the comma-separated list is trimmed, e.g. "a, b" yields the origins a and
        /// b.
        /// </summary>
        private static readonly Lazy<CorsOptions> CorsOptions = new Lazy<CorsOptions>(() => new CorsOptions
        {
            PolicyProvider = new CorsPolicyProvider
            {
                PolicyResolver = context =>
                {
                    var policy = new CorsPolicy
                    {
                        AllowAnyMethod = true,
                        AllowAnyHeader = true,
                        SupportsCredentials = true
                    };
                    // only the web pages named in the configuration may call the service
                    ConfigHelper.Instance.GetAppSetting("HostConfiguration", "AllowedOrigins").Split(',').ForEach(origin => policy.Origins.Add(origin.Trim()));
                    return Task.FromResult(policy);
                }
            }
        });  

        private static HostingTaskState _state = HostingTaskState.Stopped;

        public void Configuration(IAppBuilder app)
        {
            app.UseCors(CorsOptions.Value);

            // Kept in a field so StopHosting can dispose it together with the server.
            _hostConfiguration = new ExtendHttpSelfHostConfiguration();
            app.UseWebApi(_hostConfiguration);
        }

        public static void StartHosting(string url, string port)
        {
            LoggerFormat.StoreLogs("Host Service Starting on Port :" + port, LogLevel.INFO);
            _server = WebApp.Start<HostStartup>(url + ":" + port);
            _state = HostingTaskState.Running;
            LoggerFormat.StoreLogs("Host Service is running :  Host: " + url + ":" + port, LogLevel.INFO);
        }

        public static void StopHosting()
        {
            // Checking the state means a call before StartHosting, or a second call, touches
            // neither a null nor an already disposed object; the warning is logged in every case.
            if (_state == HostingTaskState.Running)
            {
                _server.Dispose();
                _hostConfiguration.Dispose();
                _state = HostingTaskState.Stopped;
            }
            LoggerFormat.StoreLogs("Host Service stopped! ", LogLevel.WARRNING);
        }
    }
}
