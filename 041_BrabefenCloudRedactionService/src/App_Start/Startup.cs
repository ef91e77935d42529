/*
 * Builds the OWIN pipeline at startup, choosing a cloud or an on-premises setup once from the
 * application mode. Both setups take the single lazily built Unity container from UnityConfig,
 * give each request a child container, register Web API routes through WebApiConfig and add Web
 * API as the last middleware. The cloud setup adds correlation, CORS, token authentication,
 * Swagger and custom exception handling, with endpoints resolved from configuration and the
 * service catalog. The on-premises setup registers a fixed tenant and a Windows user context and
 * authenticates with NTLM.
 */
namespace Brabefen.Cloud.RedactionService.App_Start
{
    using System.Net.Http;
    using System.Web.Http.ExceptionHandling;
    using System.Web.Http.Filters;
    using Microsoft.AspNet.OData.Formatter;
    using Brabefen.Cloud.Core.Identity.Middleware;
    using Brabefen.Cloud.Core.Server;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.MessageHandlers;
    using Brabefen.Cloud.Core.Server.Utilities;
    using Brabefen.Cloud.Core.Server.WebApi;
    using Microsoft.Practices.Unity;
    using Microsoft.Practices.Unity.WebApi;
    using Owin;
    using System;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Http;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.Owin.Cors;
    using Microsoft.Owin.Security;
    using Pysco68.Owin.Authentication.Ntlm;
    using Swashbuckle.Application;

    /// <summary>
    /// Startup for the web application.
    /// This differs from Global.asax.cs in that OWIN functionality needs to be applied first.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Startup
    {
        /// <summary>
        /// Each endpoint comes from its own configuration setting, blocking on the async read, and
        /// falls back to a path under the catalog's IdentityService URL when the setting is null;
        /// for a catalog URL X, the token URI becomes X/Token. If the catalog lookup throws, the
        /// error is only traced and the URL stays empty, so the fallbacks become bare paths such as
        /// "/Token".
        /// </summary>
        public void ConfigureAuth(IAppBuilder app, IServiceCatalogProvider serviceCatalog, ITraceEventProvider logger, IConfigurationManager configMgr)
        {
            var idCloudServiceUrl = string.Empty;
            try
            {
                idCloudServiceUrl = serviceCatalog.GetService(@"IdentityService").Url;
            }
            catch (Exception e)
            {
                logger.TraceError(new Exception(@"Failed to retrieve auth root url", e));
            }

            var authUri = configMgr.GetSettingAsync(@"BrabefenAuthUri").Result ?? $@"{idCloudServiceUrl}/OAuth/Authorize";
            var tokenUri = configMgr.GetSettingAsync(@"BrabefenTokenUri").Result ?? $@"{idCloudServiceUrl}/Token";
            var authLogOutUri = configMgr.GetSettingAsync(@"BrabefenAuthLogout").Result ?? $@"{idCloudServiceUrl}/Account/Logout";
            var clientId = configMgr.GetSettingAsync(@"ClientId").Result ?? string.Empty;
            var thumbPrint = configMgr.GetSettingAsync(@"AuthThumbprint").Result ?? string.Empty;

            //Setup CORS policy
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions
                {
                    OriginUrl = configMgr.GetSettingAsync(@"BrabefenOriginUri").Result ?? $@"{idCloudServiceUrl}/api/v1.0/origins",
                    Thumbprint = thumbPrint
                })
            });

            // OWIN runs middleware in registration order, so the CORS policy is applied before
            // this authentication middleware sees a request.
            app.UseBrabefenAuth(new BrabefenAuthOptions(app)
            {
                AuthorizationUri = new Uri(authUri),
                AuthorizationLogOutUri = new Uri(authLogOutUri),
                TokenUri = new Uri(tokenUri),
                ClientId = clientId,
                Thumbprint = thumbPrint,
                EnableAPIAuthOnly = true
            });

            app.UseBrabefenCacheBehavior();
        }

        public void ConfigureAuthOnPrem(IAppBuilder app)
        {
            // Sets the app-wide default sign-in authentication type, then adds NTLM (Windows)
            // authentication to the pipeline.
            app.SetDefaultSignInAsAuthenticationType("ApplicationCookie");
            app.UseNtlmAuthentication();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public void Configuration(IAppBuilder app)
        {
            // The mode is checked once here; changing it later has no effect until the application
            // restarts.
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
        /// Uses reflection on System.Web's non-public fields to read the runtime instance and then
        /// its shutdown message, so it depends on those private field names.
        /// </summary>
        public void DomainUnloadHandler(object sender, EventArgs e)
        {
            Type runtime = typeof(HttpRuntime);
            System.Web.HttpRuntime httpRuntime = runtime.InvokeMember("_theRuntime", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField, null, null, null) as System.Web.HttpRuntime;
            string shutDownMessage = runtime.InvokeMember("_shutDownMessage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, httpRuntime, null) as string;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		private void ConfigurationCloud(IAppBuilder app)
        {
            // Subscribed each time the pipeline is configured; the handler runs when the AppDomain
            // unloads.
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(DomainUnloadHandler);
            //initialize httpconfiguration object
            var config = new HttpConfiguration();

            // Correlations
            config.MessageHandlers.Add(new CorrelationIdMessageHandler());

            //Setup IOC container
            var rootContainer = UnityConfig.GetConfiguredContainer();
            // Controllers are resolved from the root container, while middleware gets the
            // per-request child created below.
            config.DependencyResolver = new UnityDependencyResolver(rootContainer);

            // Each request gets a fresh child of the root container, so registrations made during
            // a request do not leak into the root.
            var dependencyInjection = new BrabefenDependencyInjectionOptions(app,
                 // Per-request callback for getting the container associated to the request
                 // This container will be disposed at the end of the OWIN request 
                 () => Task.FromResult(rootContainer.CreateChildContainer())
            );

            // Registered before correlation and authentication so later middleware can resolve
            // services from the request's container.
            app.UseBrabefenDependencyInjection(dependencyInjection);

            app.UseBrabefenCorrelationBehavior();

            // The override supplies the constructor parameter named "sourceName", so this logger
            // traces under "WebAppComponent".
            ITraceEventProvider logger = rootContainer.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "WebAppComponent"));
            IServiceCatalogProvider catalog = rootContainer.Resolve<IServiceCatalogProvider>();
            IConfigurationManager configMgr = rootContainer.Resolve<IConfigurationManager>();

            // Auth
            ConfigureAuth(app, catalog, logger, configMgr);

            //Setup custom filter provider with injectable support
            config.Services.Add(typeof(IFilterProvider), new MxInjectableApiFilterProvider(rootContainer.Resolve<ICoreServiceFactory>()));

            // Swagger initialization
            config.EnableSwagger("api/{apiVersion}/docs", c =>
            {
                c.SingleApiVersion("v1.0", "Redaction Service Api Docs");
                c.CustomProvider((defaultProvider) => new Swashbuckle.OData.ODataSwaggerProvider(defaultProvider, c, config));
                // When two actions map to the same route and method, Swagger documents only the
                // first description instead of failing.
                c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
            }).EnableSwaggerUi();
            app.UseBrabefenDiscovery();

            //Version Middleware (must be after web.api)
            app.UseBrabefenVersion(new BrabefenVersionOptions(app, "Brabefen.Cloud.RedactionService.dll"));

            // Maps the OData "api/v1.0" route and the catch-all route; this must happen before
            // UseWebApi.
            WebApiConfig.Register(config);

            // Done after Register so these replacements are the ones in effect: exceptions are
            // traced through the logger and shaped into OData error responses.
            config.Services.Replace(typeof(IExceptionLogger), new TraceExceptionLogger(logger));
            config.Services.Replace(typeof(IExceptionHandler), new Core.OData.ODataExceptionHandler());
            // Added last, so every middleware above runs before Web API handles the request.
            app.UseWebApi(config);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ConfigurationOnPrem(IAppBuilder app)
        {
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(DomainUnloadHandler);
            //initialize httpconfiguration object
            var config = new HttpConfiguration();
            var container = UnityConfig.GetConfiguredContainer();
            
            // Registered as instances on the shared root container, so every request's child
            // container sees the same tenant and user context provider.
            container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));
            container.RegisterInstance<IUserContextProvider>(new WinUserContextProvider());

            var dependencyInjection = new BrabefenDependencyInjectionOptions(app,
                 // Per-request callback for getting the container associated to the request
                 // This container will be disposed at the end of the OWIN request 
                 () => Task.FromResult(container.CreateChildContainer())
            );

            app.UseBrabefenDependencyInjection(dependencyInjection);
            // NTLM is added after dependency injection and before Web API, so controllers see the
            // Windows identity.
            ConfigureAuthOnPrem(app);

            // GetConfiguredContainer returns the same lazily created container used above, so the
            // resolver and the per-request children share one root.
            config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());
            WebApiConfig.Register(config);

            app.UseBrabefenVersion(new BrabefenVersionOptions(app, "Brabefen.Cloud.RedactionService.dll"));
            app.UseWebApi(config);

            ClaimsIdentity claimsIdentity = new ClaimsIdentity(ClaimsPrincipal.Current.Identity);
        }
    }
}
