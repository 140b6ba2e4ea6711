/*
 * Builds a Web API configuration for a self-hosted server by running every setup step from the
 * constructor, so an instance is ready as soon as it is created. The steps enable CORS from an app
 * setting, map attribute routes, limit the JSON and XML formatters to one media type each, and
 * make JSON camel-cased. They also add a global validation filter, plug in FluentValidation, and
 * enable Swagger with XML comments and log4net logging.
 */
using FluentValidation.WebApi;
using log4net.Config;
using Newtonsoft.Json.Serialization;
using OnlineSignerLocal.Common.Helpers;
using OnlineSignerLocal.Host.Filters;
using Swashbuckle.Application;
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Cors;

namespace OnlineSignerLocal.Host.Configurations
{
    public class ExtendHttpSelfHostConfiguration : HttpConfiguration
    {
        #region Ctor

        public ExtendHttpSelfHostConfiguration()
        {
            Configure();
        }

        #endregion

        #region MyRegion

        private void Configure()
        {
            // Each step changes this same configuration object, and all of them run once, in this
            // order, during construction.
            ConfigureCors();
            ConfigureRoutes();
            ConfigureFormatters();
            ConfigureFilters();
            ConfigureProviders();
            ConfigureSwagger();
            ConfigureLogger();
        }

        private void ConfigureSwagger()
        {
            this
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", "Online Signer Rest services");
                    // Passing false keeps enum names as declared instead of camel-casing them in
                    // the generated Swagger document.
                    c.DescribeAllEnumsAsStrings(false);
                    // The XML documentation file is expected in the application base directory and
                    // named after the executing assembly, so an assembly named Host would need
                    // Host.xml beside the binaries.
                    c.IncludeXmlComments(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{Assembly.GetExecutingAssembly().GetName().Name}.xml"));
                })
                .EnableSwaggerUi();
        }

        /// <summary>
        /// With no arguments, log4net reads its settings from the application's configuration file.
        /// </summary>
        private void ConfigureLogger() => XmlConfigurator.Configure();

        /// <summary>
        /// Makes FluentValidation validators take part in Web API model validation for this
        /// configuration.
        /// </summary>
        private void ConfigureProviders() => FluentValidationModelValidatorProvider.Configure(this);

        /// <summary>
        /// A filter added here is global, so it applies to every action of every controller.
        /// </summary>
        private void ConfigureFilters() => Filters.Add(new ValidationFilter());

        /// <summary>
        /// Allowed origins come from the AllowedOrigins key in the HostConfiguration section, and
        /// any header and any method are allowed for those origins.
        /// </summary>
        private void ConfigureCors() => this.EnableCors(new EnableCorsAttribute(ConfigHelper.Instance.GetAppSetting("HostConfiguration", "AllowedOrigins"), "*", "*"));

        private void ConfigureRoutes() => this.MapHttpAttributeRoutes();

        private void ConfigureFormatters()
        {
            // Clearing first removes the default types, such as text/json and text/xml, so each
            // formatter answers only to the single type added below.
            Formatters.JsonFormatter.SupportedMediaTypes.Clear();
            Formatters.XmlFormatter.SupportedMediaTypes.Clear();

            Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
            Formatters.XmlFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/xml"));

            // The first JSON formatter in the collection is the one configured above, so response
            // properties are camel-cased; for example, SignFormat is written as signFormat.
            Formatters
                .OfType<JsonMediaTypeFormatter>()
                .First()
                .SerializerSettings
                .ContractResolver = new CamelCasePropertyNamesContractResolver();
        }

        #endregion
    }
}
