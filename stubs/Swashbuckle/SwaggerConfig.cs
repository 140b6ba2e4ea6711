// Replaces Swashbuckle.Application (package Swashbuckle.Core): EnableSwagger serves a Swagger 2.0
// document at swagger/docs/{apiVersion}, built from the configuration's ApiExplorer with the
// summaries of the XML comment files named by IncludeXmlComments; EnableSwaggerUi serves a page
// listing those operations at swagger and swagger/ui/index.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig(httpConfig);
            configure(docs);
            // Any apiVersion in the path gets the same document, whereas Swashbuckle answers a
            // version that was not configured with 404.
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerHandler(docs.Document));
            return new SwaggerEnabledConfiguration(httpConfig, docs);
        }
    }

    public class SwaggerDocsConfig
    {
        private readonly HttpConfiguration _config;
        private readonly List<XDocument> _xmlComments = new List<XDocument>();
        private string _version = "v1";
        private string _title = "API";
        private bool _enumsAsStrings;
        private JObject _definitions;

        internal SwaggerDocsConfig(HttpConfiguration config)
        {
            _config = config;
        }

        public void SingleApiVersion(string version, string title)
        {
            _version = version;
            _title = title;
        }

        /// <summary>
        /// The camelCase argument is ignored and enum names stay as declared, whereas Swashbuckle
        /// camel-cases them when it is true.
        /// </summary>
        public void DescribeAllEnumsAsStrings(bool camelCase = true) => _enumsAsStrings = true;

        public void IncludeXmlComments(string filePath) => _xmlComments.Add(XDocument.Load(filePath));

        private string Summary(string memberName) => _xmlComments
            .SelectMany(doc => doc.Descendants("member"))
            .FirstOrDefault(member => (string)member.Attribute("name") == memberName)?.Element("summary")?.Value.Trim();

        private static string MemberName(MethodInfo method)
        {
            var parameters = method.GetParameters().Select(p => p.ParameterType.FullName).ToArray();
            return $"M:{method.DeclaringType.FullName}.{method.Name}" + (parameters.Length == 0 ? "" : $"({string.Join(",", parameters)})");
        }

        internal JObject Document(HttpRequestMessage request)
        {
            _definitions = new JObject();
            var paths = new JObject();
            foreach (var api in _config.Services.GetApiExplorer().ApiDescriptions.OrderBy(a => a.RelativePath))
            {
                var action = api.ActionDescriptor;
                var method = (action as System.Web.Http.Controllers.ReflectedHttpActionDescriptor)?.MethodInfo;
                var operation = new JObject
                {
                    ["tags"] = new JArray(action.ControllerDescriptor.ControllerName),
                    ["operationId"] = $"{action.ControllerDescriptor.ControllerName}_{action.ActionName}",
                    ["parameters"] = new JArray(api.ParameterDescriptions.Select(Parameter)),
                    ["responses"] = new JObject { ["200"] = Response(api.ResponseDescription.ResponseType ?? api.ResponseDescription.DeclaredType) }
                };
                var summary = method == null ? null : Summary(MemberName(method));
                if (summary != null)
                    operation["summary"] = summary;
                var path = "/" + api.RelativePath.Split('?')[0];
                if (paths[path] == null)
                    paths[path] = new JObject();
                ((JObject)paths[path])[api.HttpMethod.Method.ToLowerInvariant()] = operation;
            }
            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = _version, ["title"] = _title },
                ["host"] = request.RequestUri.Authority,
                ["schemes"] = new JArray(request.RequestUri.Scheme),
                ["paths"] = paths,
                ["definitions"] = _definitions
            };
        }

        private JObject Parameter(ApiParameterDescription parameter)
        {
            var type = parameter.ParameterDescriptor.ParameterType;
            // Every parameter not read from the body is listed as a query parameter, route values
            // included, which Swashbuckle lists as path parameters.
            var result = new JObject
            {
                ["name"] = parameter.Name,
                ["in"] = parameter.Source == ApiParameterSource.FromBody ? "body" : "query",
                ["required"] = !parameter.ParameterDescriptor.IsOptional
            };
            if (parameter.Source == ApiParameterSource.FromBody)
                result["schema"] = Schema(type);
            else
                result.Merge(Schema(type));
            return result;
        }

        private JObject Response(Type type)
        {
            var response = new JObject { ["description"] = "OK" };
            if (type != null && !typeof(IHttpActionResult).IsAssignableFrom(type) && !typeof(HttpResponseMessage).IsAssignableFrom(type))
                response["schema"] = Schema(type);
            return response;
        }

        private JObject Schema(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return new JObject { ["type"] = "string" };
            if (type == typeof(bool))
                return new JObject { ["type"] = "boolean" };
            if (type == typeof(byte[]))
                return new JObject { ["type"] = "string", ["format"] = "byte" };
            if (type.IsEnum)
                return _enumsAsStrings
                    ? new JObject { ["type"] = "string", ["enum"] = new JArray(Enum.GetNames(type)) }
                    : new JObject { ["type"] = "integer", ["enum"] = new JArray(Enum.GetValues(type).Cast<object>().Select(Convert.ToInt64)) };
            // Unlike Swashbuckle, no format such as int32, int64, double or date-time is given,
            // and decimal, not being primitive, falls through to an object definition with no
            // properties.
            if (type.IsPrimitive)
                return new JObject { ["type"] = type == typeof(float) || type == typeof(double) ? "number" : "integer" };
            if (type == typeof(DateTime) || type == typeof(Guid) || type == typeof(Version))
                return new JObject { ["type"] = "string" };
            // A dictionary is described as an array of its key type, not as the object with
            // additionalProperties that Swashbuckle gives.
            var item = type.IsArray ? type.GetElementType()
                : typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType ? type.GetGenericArguments()[0] : null;
            if (item != null)
                return new JObject { ["type"] = "array", ["items"] = Schema(item) };

            var name = type.IsGenericType ? type.Name.Split('`')[0] + "[" + string.Join(",", type.GetGenericArguments().Select(t => t.Name)) + "]" : type.Name;
            if (_definitions[name] == null)
            {
                var definition = new JObject { ["type"] = "object" };
                _definitions[name] = definition;
                var summary = Summary("T:" + type.FullName);
                if (summary != null)
                    definition["description"] = summary;
                var properties = new JObject();
                var contract = _config.Formatters.JsonFormatter.SerializerSettings.ContractResolver.ResolveContract(type) as JsonObjectContract;
                foreach (var property in contract?.Properties.Where(p => !p.Ignored) ?? Enumerable.Empty<JsonProperty>())
                    properties[property.PropertyName] = Schema(property.PropertyType);
                definition["properties"] = properties;
            }
            return new JObject { ["$ref"] = "#/definitions/" + name };
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _config;
        private readonly SwaggerDocsConfig _docs;

        internal SwaggerEnabledConfiguration(HttpConfiguration config, SwaggerDocsConfig docs)
        {
            _config = config;
            _docs = docs;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            configure?.Invoke(new SwaggerUiConfig());
            // The page is a plain HTML table of the document's operations, not the interactive
            // swagger-ui that Swashbuckle serves, and nothing set through SwaggerUiConfig has any
            // effect.
            var handler = new SwaggerHandler(_docs.Document, Page);
            _config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, handler);
            // The page is served here directly as well, where Swashbuckle answers this route with
            // a redirect to swagger/ui/index.
            _config.Routes.MapHttpRoute("swagger_ui_shortcut", "swagger", null, null, handler);
        }

        private static HttpContent Page(JObject document)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode((string)document["info"]["title"])).Append("</title></head><body><h1>")
                .Append(WebUtility.HtmlEncode((string)document["info"]["title"])).Append("</h1><p><a href=\"/swagger/docs/")
                .Append(WebUtility.HtmlEncode((string)document["info"]["version"])).Append("\">Swagger document</a></p><table border=\"1\">")
                .Append("<tr><th>Method</th><th>Path</th><th>Summary</th></tr>");
            foreach (var path in (JObject)document["paths"])
                foreach (var operation in (JObject)path.Value)
                    html.Append("<tr><td>").Append(operation.Key.ToUpperInvariant()).Append("</td><td>").Append(WebUtility.HtmlEncode(path.Key))
                        .Append("</td><td>").Append(WebUtility.HtmlEncode((string)operation.Value["summary"] ?? "")).Append("</td></tr>");
            html.Append("</table></body></html>");
            return new StringContent(html.ToString(), Encoding.UTF8, "text/html");
        }
    }

    public class SwaggerUiConfig
    {
    }

    internal class SwaggerHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, JObject> _document;
        private readonly Func<JObject, HttpContent> _render;

        public SwaggerHandler(Func<HttpRequestMessage, JObject> document, Func<JObject, HttpContent> render = null)
        {
            _document = document;
            _render = render ?? (doc => new StringContent(doc.ToString(Formatting.Indented), Encoding.UTF8, "application/json"));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = _render(_document(request)) });
    }
}
