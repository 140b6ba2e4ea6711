// Replaces Microsoft.Owin.Hosting.WebApp (packages Microsoft.Owin.Hosting and
// Microsoft.Owin.Host.HttpListener): runs the startup's Configuration(IAppBuilder) and serves the
// pipeline it builds on HttpListener at the address until disposed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            return new ListenerHost(url.TrimEnd('/') + "/", app.Build());
        }

        private sealed class AppBuilder : IAppBuilder
        {
            private readonly List<HttpMessageHandler> _stages = new List<HttpMessageHandler>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // The args are ignored and the middleware must be an HttpMessageHandler, while
                // OWIN's Use also takes middleware types or delegates and passes args to their
                // constructors.
                _stages.Add((HttpMessageHandler)middleware);
                return this;
            }

            public HttpMessageHandler Build()
            {
                // Every stage but the last must be a DelegatingHandler, which is chained to the
                // next stage; with no stages, _stages[0] throws.
                for (int i = _stages.Count - 2; i >= 0; i--)
                    ((DelegatingHandler)_stages[i]).InnerHandler = _stages[i + 1];
                return _stages[0];
            }
        }

        private sealed class ListenerHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpMessageInvoker _pipeline;

            public ListenerHost(string prefix, HttpMessageHandler pipeline)
            {
                _pipeline = new HttpMessageInvoker(pipeline);
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    if (context.Request.HasEntityBody)
                        request.Content = new StreamContent(context.Request.InputStream);
                    foreach (var name in context.Request.Headers.AllKeys)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content?.Headers.TryAddWithoutValidation(name, values);
                    }

                    using (var response = await _pipeline.SendAsync(request, CancellationToken.None))
                    {
                        context.Response.StatusCode = (int)response.StatusCode;
                        var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                        var headers = response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>());
                        foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                            context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _pipeline.Dispose();
            }
        }
    }
}
