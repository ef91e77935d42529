/*
 * Configures the Unity container with serializers, retry providers, tenant and user context,
 * tracing, configuration and a cached service catalog, then AutoMapper and factories for the
 * storage, results and audit clients. Order matters: the configuration manager is registered
 * before the catalog options read it, Profile instances before the mapper configuration collects
 * them, and the on-prem registrations after the claims-based defaults so they replace them. The
 * client factories run at resolve time, looking up URLs in the catalog and building an
 * authentication client for each new service client.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using Brabefen.Cloud.Audit.Client;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Client;
using Brabefen.ContentAnalysis.ResultsService.Client;
using Brabefen.ContentAnalysis.ResultsService.Client.Contracts;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.HierarchicalStorage.Client;
using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
using Brabefen.Cloud.Retry.EnterpriseLibrary;
using Microsoft.Practices.Unity;
using Brabefen.Cloud.Authorization.Client;
using Brabefen.Cloud.Core.Server;

#pragma warning disable CA1822 // Mark members as static

namespace Brabefen.Cloud.RedactionService.Infrastructure
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class ServiceModule : UnityContainerExtension
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        protected override void Initialize()
        {
            // Registered under a name because Unity's ResolveAll returns only named registrations,
            // which is how the mapper setup below collects profiles.
            Container.RegisterInstance<Profile>("ServiceAutoMapperProfile", new ServiceAutoMapperProfile());

            // Open generic mappings, so IToJson<T> and IFromJson<T> resolve to ToJson<T> and
            // FromJson<T> for any T.
            Container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            Container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));
            Container.RegisterType(typeof(IJsonSerializer), typeof(JsonSerializer));
            Container.RegisterInstance<IAppInsightsClient>(new AppInsightsClient());

            //Register Enterprise retry provider for use by this injected component.
            Container.RegisterType<IRetryPolicy, EnterpriseRetry>(new InjectionFactory(
                    (c, t, s) => new EnterpriseRetry(Container.Resolve<ITraceEventProvider>(
                    new ParameterOverride("sourceName", "ResiliencyComponent")),
                    "defaultRetry",
                    5,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromMinutes(2))));

            // As with the IRetryPolicy factory above, the trace provider is resolved each time the
            // factory runs, so it picks up whichever ITraceEventProvider registration is current
            // then, including the on-prem one registered later.
            Container.RegisterType<IRetryFactory, EnterpriseRetryFactory>(new InjectionFactory(
                (c, t, s) => new EnterpriseRetryFactory(Container.Resolve<ITraceEventProvider>(
                    new ParameterOverride("sourceName", "ResiliencyComponent")))));

            CoreServiceFactory coreFactory = new CoreServiceFactory(Container);

            // Claims-based defaults; in on-prem mode the unnamed registrations further down
            // replace these, since Unity keeps the last registration for a type.
            Container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
            Container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            Container.RegisterInstance<ICoreServiceFactory>(coreFactory, new HierarchicalLifetimeManager());
            // Shares the same factory instance as the ICoreServiceFactory registration above.
            Container.RegisterInstance<ITraceManager>(new TraceManager(coreFactory));

            // AppName is set by property injection after construction; on-prem mode re-registers
            // this interface with a different provider.
            Container.RegisterType<ITraceEventProvider, AppInsightTraceEventProvider>(
                new InjectionProperty("AppName", "Redaction Service"));

            IConfigurationManager configManager = new LocalConfigurationManager();
            Container.RegisterInstance<IConfigurationManager>(configManager);

            // Resolves the instance registered on the line above, so this must stay after that
            // registration.
            var options = GetServiceCatalogOptions(Container.Resolve<IConfigurationManager>());

            // One catalog cache instance serves every later lookup, including those made by the
            // client factories.
            Container.RegisterInstance(typeof(IServiceCatalogProvider), new ServiceCatalogCache(options));

            if (AppSettings.IsOnPremMode())
            {
                Container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));

                var user = new WinUserContextProvider();
                Container.RegisterInstance<IUserContextProvider>(user);
                Container.RegisterType<ITraceEventProvider, ComponentTraceEventProvider>(
                    new InjectionProperty("AppName", "Redaction Service"));
            }

            // The configuration action runs while the configuration is built, so only Profile
            // instances registered before this point are included.
            var mapConfig = new MapperConfiguration(cfg => {
                foreach (var profile in Container.ResolveAll<Profile>())
                {
                    cfg.AddProfile(profile);
                };
            });

            // No lifetime manager is given, so the factory runs on every resolve: each does fresh
            // catalog lookups, builds a new authentication client, and throws
            // InvalidOperationException if the catalog has no storage URL.
            Container.RegisterType<IHierarchicalStorageServiceClient, HierarchicalStorageServiceClient>(new InjectionFactory((c) => GetHierarchicalStorageServiceClient(
                c.Resolve<IServiceCatalogProvider>(),
                c.Resolve<IConfigurationManager>(),
                c.Resolve<IRetryFactory>(),
                c.Resolve<IUserContextProvider>()
                )));

            // Resolved the same way as the storage client, but from the content analysis results
            // entry in the catalog.
            Container.RegisterType<IResultsServiceClient, ResultsServiceClient>(new InjectionFactory((c) => GetResultServiceClient(
                c.Resolve<IServiceCatalogProvider>(),
                c.Resolve<IConfigurationManager>(),
                c.Resolve<IRetryFactory>(),
                c.Resolve<IUserContextProvider>()
                )));

            // CreateMapper returns IMapper, so the mapper is registered as a single IMapper
            // instance.
            Container.RegisterInstance(mapConfig.CreateMapper());

            // GetAuditServiceClient builds a client only in Cloud mode and returns null otherwise.
            Container.RegisterType<IAuditServiceClient, AuditServiceClient>(new InjectionFactory((c) => GetAuditServiceClient(
            Container.Resolve<IServiceCatalogProvider>(),
            Container.Resolve<IUserContextProvider>())));
        }

        /// <summary>
        /// Picks the inner request handler by mode: RequestHandler(true) in on-prem mode, the
        /// default constructor otherwise, the same choice each client factory below makes.
        /// </summary>
        public static ServiceCatalogCacheOptions GetServiceCatalogOptions(IConfigurationManager cfg)
        {
            return new ServiceCatalogCacheOptions
            {
                ConfigMgr = cfg,
                InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler()
            };
        }

        /// <summary>
        /// Looks up the storage and identity URLs, resolves a client id, builds an authentication
        /// client with the AuthLogin retry policy and returns a storage client that uses it for
        /// tokens, with a five-minute default request timeout.
        /// </summary>
        private static IHierarchicalStorageServiceClient GetHierarchicalStorageServiceClient(IServiceCatalogProvider serviceCatalog, IConfigurationManager cfg, IRetryFactory retryFactory, IUserContextProvider userContext)
        {
            // The null-conditional operator turns a missing catalog entry into a null address,
            // which the check below turns into an InvalidOperationException.
            var hierarchicalStorageSvcAddr = serviceCatalog.GetService("HierarchicalStorageService")?.Url;
            if (hierarchicalStorageSvcAddr == null)
            {
                throw new InvalidOperationException("The address for 'HierarchicalStorageService' could not be found in the service catalog.");
            }

            // Falls back to the SystemClientId setting when the user context's client id is null
            // or empty, blocking until the asynchronous lookup completes.
            var clientId = userContext.ClientId;
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = cfg.GetSettingAsync("SystemClientId").ConfigureAwait(false).GetAwaiter().GetResult();
            }

            var opts = new AuthenticationClientOptions(new Uri(serviceCatalog.GetService("IdentityService").Url), clientId)
            {
                UserContext = userContext,
                RetryPolicy = GetAuthRetryPolicy(retryFactory),
                InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler()
            };

            IAuthenticationServiceClient tokenHelper = new AuthenticationServiceClient(opts);

            var clientOpts = new HierarchicalStorageServiceClientOptions(new Uri(hierarchicalStorageSvcAddr), tokenHelper) { InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler(), DefaultRequestTimeout = new TimeSpan(0, 5, 0) };

            return new HierarchicalStorageServiceClient(clientOpts);
        }

        /// <summary>
        /// Mirrors GetHierarchicalStorageServiceClient, including the SystemClientId fallback, but
        /// leaves the request timeout at the client's default.
        /// </summary>
        private static ResultsServiceClient GetResultServiceClient(IServiceCatalogProvider serviceCatalog, IConfigurationManager cfg, IRetryFactory retryFactory, IUserContextProvider userContext)
        {
            var resultServiceAddr = serviceCatalog.GetService("ContentAnalysisResultsService")?.Url;
            if (resultServiceAddr == null)
            {
                throw new InvalidOperationException("The address for 'ResultsService' could not be found in the service catalog.");
            }

            var clientId = userContext.ClientId;
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = cfg.GetSettingAsync("SystemClientId").ConfigureAwait(false).GetAwaiter().GetResult();
            }

            var opts = new AuthenticationClientOptions(new Uri(serviceCatalog.GetService("IdentityService").Url), clientId)
            {
                UserContext = userContext,
                RetryPolicy = GetAuthRetryPolicy(retryFactory),
                InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler()
            };

            IAuthenticationServiceClient tokenHelper = new AuthenticationServiceClient(opts);

            var clientOpts = new ResultsServiceClientOptions(new Uri(resultServiceAddr), tokenHelper) { InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler() };

            return new ResultsServiceClient(clientOpts);
        }

        /// <summary>
        /// Shared by both client factories so authentication retries are set in one place; a policy
        /// named AuthLogin with a count of five and the given intervals is requested from the
        /// factory.
        /// </summary>
        private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
        {
            return retryFactory.GetRetryPolicy("AuthLogin",
                5,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// In Cloud mode builds an authorization client from the identity URL and a token copied
        /// from the user context, then wraps it in an audit client; any other mode yields null.
        /// </summary>
        private static IAuditServiceClient GetAuditServiceClient(IServiceCatalogProvider catalog, IUserContextProvider userContextProvider)
        {
            if (AppSettings.IsCloudMode())
            {
                var auditServiceAddress = catalog.GetService("AuditService").Url;
                var authAddress = catalog.GetService("IdentityService").Url;

                var authOptions = new AuthorizationClientOptions(new Uri(authAddress), userContextProvider.ClientId)
                {
                    Token = GetAccessToken(userContextProvider),
                };
                IAuthorizationServiceClient authClient = new AuthorizationServiceClient(authOptions);

                var options = new AuditClientOptions(new Uri(auditServiceAddress), authClient);
                return new AuditServiceClient(options);
            }

            return null;
        }

        /// <summary>
        /// Copies the user context's current token values into a new AccessToken, so later changes
        /// in the context do not reach this object.
        /// </summary>
        private static IAccessToken GetAccessToken(IUserContextProvider userContext)
        {
            return new AccessToken
            {
                ClientId = userContext.ClientId,
                Expiry = userContext.AccessTokenExpiryUtc,
                RefreshToken = userContext.RefreshToken,
                Token = userContext.AccessToken
            };
        }
    }

#pragma warning restore CA1822
}
