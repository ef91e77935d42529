/*
 * Builds the OWIN pipeline at startup, choosing a cloud pipeline or an on-premises pipeline based
 * on AppSettings.IsOnPremMode. Both paths take the shared Unity root container from UnityConfig
 * and give the OWIN dependency-injection middleware a factory that creates a child container per
 * request. Both then register routes through WebApiConfig.Register and add Web API last, so
 * middleware registered before it sees each request first. The cloud path resolves a logger,
 * service catalog and configuration manager from the container and hands them to ConfigureAuth,
 * which sets up CORS and token auth. The on-prem path uses NTLM instead. App disposal is tied to
 * disposing the root container.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Description;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Formatter;
using Brabefen.Cloud.Core.Identity.Middleware;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.WebApi;
using Microsoft.OData.Edm;
using Owin;
using Pysco68.Owin.Authentication.Ntlm;
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.MessageHandlers;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.WebApi;
using Swashbuckle.Swagger;
using Swashbuckle.Application;
using System.Web.Http.Routing;
using Microsoft.AspNet.OData.Formatter.Deserialization;
using Swashbuckle.OData;
using System.Net.Http.Headers;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.HierarchicalStorage.Service.App_Start
{
    public class Startup
    {
        /// <summary>
        /// Reads the auth endpoints, client id and thumbprint from configuration, then registers
        /// CORS and the auth middleware in that order. For each URL whose setting is missing, a
        /// fallback is built under the identity service's root URL. For example, with root "R" and
        /// no token setting, tokenUrl becomes "R/Token".
        /// </summary>
        public void ConfigureAuth(IAppBuilder app, IServiceCatalogProvider serviceCatalog, ITraceEventProvider logger, IConfigurationManager configMgr)
        {
            // If the catalog lookup throws, this stays empty and the fallbacks become relative
            // paths such as "/Token". The new Uri(...) calls below do not accept those, so startup
            // then depends on the settings being present.
            string authRootUrl = string.Empty;
            try
            {
                authRootUrl = serviceCatalog.GetService("IdentityService").Url;
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed so that configuration can still come from
                // explicit settings.
                logger.TraceError(new Exception("Failed to retrieve auth root url", ex));
            }

            // The ?? operator only replaces null. An empty-string setting is used as is rather
            // than falling back to the derived URL.
            var authUrl = configMgr.GetSettingAsync("BrabefenAuthUri").Result ?? $"{authRootUrl}/OAuth/Authorize";
            var tokenUrl = configMgr.GetSettingAsync("BrabefenTokenUri").Result ?? $"{authRootUrl}/Token";
            var logoutUrl = configMgr.GetSettingAsync("BrabefenAuthLogout").Result ?? $"{authRootUrl}/Account/Logout";
            // The client id and thumbprint default to empty strings, not null, before being passed
            // to the middleware options.
            var clientId = configMgr.GetSettingAsync("ClientId").Result ?? string.Empty;
            var thumbprint = configMgr.GetSettingAsync("AuthThumbprint").Result ?? string.Empty;

            // Configure CORS
            var corsOptions = new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions
                {
                    OriginUrl = configMgr.GetSettingAsync("BrabefenOriginUri").Result ??
                            $"{authRootUrl}/api/v1.0/origins",
                    Thumbprint = thumbprint
                })
            };
            // CORS is registered ahead of the auth middleware, so every request passes the CORS
            // policy before authentication. The same thumbprint is given to both the CORS policy
            // provider and the auth options.
            app.UseCors(corsOptions);

            // Configure Auth
            var authOptions = new BrabefenAuthOptions(app)
            {
                AuthorizationUri = new Uri(authUrl),
                AuthorizationLogOutUri = new Uri(logoutUrl),
                TokenUri = new Uri(tokenUrl),
                ClientId = clientId,
                Thumbprint = thumbprint,
                EnableAPIAuthOnly = true
            };
            app.UseBrabefenAuth(authOptions);
            app.UseBrabefenCacheBehavior();
        }

        /// <summary>
        /// Used only by the on-prem pipeline. It sets the default sign-in type to
        /// "ApplicationCookie" and adds Windows NTLM authentication.
        /// </summary>
        public void ConfigureAuthOnPrem(IAppBuilder app)
        {
            app.SetDefaultSignInAsAuthenticationType("ApplicationCookie");
            app.UseNtlmAuthentication();
        }
        
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public void Configuration(IAppBuilder app)
        {
            // Shutdown disposes the lazily created root container when the host signals app
            // disposal. This ties the container's lifetime to the OWIN app.
            new Microsoft.Owin.BuilderProperties.AppProperties(app.Properties).OnAppDisposing.Register(UnityWebApiActivator.Shutdown);
            // Exactly one of the two pipeline builders runs for a given process.
            if (AppSettings.IsOnPremMode())
            {
                ConfigurationOnPrem(app);
            }
            else
            {
                ConfigurationCloud(app);
            }
        }

        /// <summary>
        /// Attached to AppDomain.DomainUnload by both pipeline builders. On unload it reads,
        /// through reflection, System.Web's private static _theRuntime and that instance's private
        /// _shutDownMessage field.
        /// </summary>
        public void DomainUnloadHandler(object sender, EventArgs e)
        {
            Type t = typeof(HttpRuntime);

            // Get an instance of private static variable from the specified type .
            HttpRuntime httpRuntime = t.InvokeMember("_theRuntime",
                   BindingFlags.NonPublic |
                   BindingFlags.Static | BindingFlags.GetField, null, null, null) as HttpRuntime;

            // HttpRuntime - get the private variable shutDownMessage
            string shutDownMessage = t.InvokeMember("_shutDownMessage",
                  BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, httpRuntime, null) as string;
        }

        /// <summary>
        /// The order matters: DI and correlation middleware come first, then CORS and auth, then
        /// discovery and version, and Web API last. Services for ConfigureAuth are resolved from
        /// the root container after the DI middleware is registered.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        private void ConfigurationCloud(IAppBuilder app)
        {
            AppDomain.CurrentDomain.DomainUnload += this.DomainUnloadHandler;

            // Configure Web API.
            HttpConfiguration config = new HttpConfiguration();

            // This is a Web API message handler, so it runs inside the Web API stage. It is
            // separate from the OWIN correlation middleware added below.
            config.MessageHandlers.Add(new CorrelationIdMessageHandler());

            // The same root container backs both Web API's dependency resolver and the OWIN
            // per-request child containers. Registrations made here are therefore visible to both.
            IUnityContainer rootContainer = UnityConfig.GetConfiguredContainer();
            config.DependencyResolver = new UnityDependencyResolver(rootContainer);
            // Child containers see the root's registrations, but anything registered in a child
            // stays out of the root.
            var diOptions = new BrabefenDependencyInjectionOptions(app,
                () => Task.FromResult(rootContainer.CreateChildContainer()));
            app.UseBrabefenDependencyInjection(diOptions);

            app.UseBrabefenCorrelationBehavior();

            // The ParameterOverride feeds "WebAppComponent" into any constructor parameter named
            // sourceName when building the logger.
            ITraceEventProvider logger = rootContainer.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "WebAppComponent"));
            IServiceCatalogProvider serviceCatalog = rootContainer.Resolve<IServiceCatalogProvider>();
            IConfigurationManager configMgr = rootContainer.Resolve<IConfigurationManager>();

            ConfigureAuth(app, serviceCatalog, logger, configMgr);

            var coreServiceFactory = rootContainer.Resolve<ICoreServiceFactory>();
            // Add, not Replace, so Web API's default filter providers keep running alongside this
            // one.
            config.Services.Add(typeof(System.Web.Http.Filters.IFilterProvider), new MxInjectableApiFilterProvider(coreServiceFactory));

            // Swagger JSON is served under api/{apiVersion}/docs, for example api/v1.0/docs, with
            // a single documented version. The OData provider wraps the default one. When two
            // actions describe the same route, only the first description is kept.
            config.EnableSwagger("api/{apiVersion}/docs", c =>
            {
                c.SingleApiVersion("v1.0", "Hierarchical Storage Service Api Docs");
                c.CustomProvider(defaultProvider => new ODataSwaggerProvider(defaultProvider, c, config));
                c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
            }).EnableSwaggerUi();

            // Configure version endpoint
            var versionOptions = new BrabefenVersionOptions(app, "Brabefen.Cloud.HierarchicalStorage.Service.dll");
            // Discovery and version middleware sit before UseWebApi, so their endpoints are
            // answered before routing reaches Web API.
            app.UseBrabefenDiscovery();
            app.UseBrabefenVersion(versionOptions);

            // Configure OData.
            WebApiConfig.Register(config);

            // Register global ExceptionLogger
            config.Services.Replace(typeof(IExceptionLogger), new TraceExceptionLogger(logger));

            // Replace removes the default registration of each service type and puts these in its
            // place. Unhandled errors are therefore traced through the resolved logger and shaped
            // by the OData handler.
            config.Services.Replace(typeof(IExceptionHandler), new ODataExceptionHandler());

            // Configure WebApi as last middleware
            app.UseWebApi(config);
        }


        /// <summary>
        /// Unlike the cloud path, this adds no CORS, Swagger, correlation handling or
        /// exception-service replacements. It registers a fixed tenant and a Windows user context
        /// as instances in the root container.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ConfigurationOnPrem(IAppBuilder app)
        {
            AppDomain.CurrentDomain.DomainUnload += this.DomainUnloadHandler;
            // Configure Web API.
            HttpConfiguration config = new HttpConfiguration();
            IUnityContainer container = UnityConfig.GetConfiguredContainer();

            // RegisterInstance makes every resolve of ITenantProvider return this one object,
            // which carries a fixed tenant name.
            var tenantProvider = new FauxTenantProvider("Brabefen");
            container.RegisterInstance<ITenantProvider>(tenantProvider);

            var winUserContextProvider = new WinUserContextProvider();
            container.RegisterInstance<IUserContextProvider>(winUserContextProvider);

            // The instances above are registered before any child container exists, so every
            // per-request child inherits them.
            var diOptions = new BrabefenDependencyInjectionOptions(app,
                () => Task.FromResult(container.CreateChildContainer()));

            app.UseBrabefenDependencyInjection(diOptions);


            ConfigureAuthOnPrem(app);
            // GetConfiguredContainer returns the same lazily built root as container above, so Web
            // API and OWIN share one container here too.
            config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());

            // Configure OData.
            WebApiConfig.Register(config);

           // Configure version endpoint
            var versionOptions = new BrabefenVersionOptions(app,
                                    "Brabefen.Cloud.HierarchicalStorage.Service.dll");
            // There is no discovery middleware on this path, only the version endpoint.
            app.UseBrabefenVersion(versionOptions);

            // Configure Web API as the last middleware
            app.UseWebApi(config);

            var ident = new ClaimsIdentity(ClaimsPrincipal.Current.Identity);
        }
    }
}
