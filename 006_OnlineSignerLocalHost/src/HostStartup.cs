using System;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Owin;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Host.Configurations;
using LogManager;

namespace OnlineSignerLocal.Host
{
    public class HostStartup
    {
        private static ExtendHttpSelfHostConfiguration _hostConfiguration;
        private static IDisposable _server;
        private static readonly Lazy<CorsOptions> CorsOptions = new Lazy<CorsOptions>(() => new CorsOptions
        {
            PolicyProvider = new CorsPolicyProvider
            {
                PolicyResolver = context =>
                {
                    return Task.FromResult(new CorsPolicy
                    {
                        AllowAnyOrigin = true,
                        AllowAnyMethod = true,
                        AllowAnyHeader = true,
                        SupportsCredentials = true
                    });
                }
            }
        });  

        private static HostingTaskState _state = HostingTaskState.Stopped;

        public void Configuration(IAppBuilder app)
        {
            app.UseCors(CorsOptions.Value);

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
