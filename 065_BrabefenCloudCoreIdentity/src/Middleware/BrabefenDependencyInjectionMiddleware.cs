/*
 * Gives each request a lazily built Unity container. Invoke only marks the OWIN context as
 * supporting a container and stores a setup delegate. The container is built when
 * GetCoreServiceFactory or GetDependencyContainer first asks for it. Setup registers tenant,
 * user-context and core-service-factory instances, then stores the container and factory in the
 * context and sets the ready flag. After the rest of the pipeline finishes or throws, teardown
 * disposes the container and clears those entries. The key constants are the contract read by
 * IOwinContextExtensions.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Brabefen.Cloud.Core.Identity.Utilities;
    using Brabefen.Cloud.Core.Server;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Microsoft.Owin;
    using Microsoft.Practices.Unity;
    using Server.Utilities;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// OWIN middleware wrapper for setting up and tearingh down a UnityContainer per request.
    /// </summary>
    /// <typeparam name="TOptions"></typeparam>
    public class BrabefenDependencyInjectionMiddleware<TOptions> : OwinMiddleware where TOptions : BrabefenDependencyInjectionOptions
    {
        private ITraceEventProvider _logger;
        private readonly BrabefenDependencyInjectionOptions _options;

        /// <summary>
        /// These keys name the OWIN context entries that IOwinContextExtensions reads back.
        /// </summary>
        public const string CORE_FACTORY_KEY = "per-request-core-service-factory";
        public const string REQUEST_CONTAINER_KEY = "per-request-di-container";
        public const string CONTAINER_SUPPORTED_KEY = "per-request-di-container-supported";
        public const string CONTAINER_READY_KEY = "per-request-di-container-ready";
        public const string CONTAINER_FACTORY_DELEGATE_KEY = "per-request-di-container-factory-delegate";

        public BrabefenDependencyInjectionMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            //You can now resolve per-request services as well as 'Unity.IsResolved' to ensure registrations.
            EnableDependencyContainer(context);

            _logger = MiddlewareLoggerHelper.GetLogger(context, "DependencyInjectionMiddleware");
            _logger.TraceInfo("Dependency container enabled");

            //Deepest middleware receives and completes response first.
            try
            {
                // Teardown sits in finally, so it runs even when later middleware throws; it uses
                // only the OWIN context, not the request thread.
                await Next.Invoke(context).ConfigureAwait(false);
            }
            finally
            {
                //Opportunity to cleanup container even in error case
                TeardownDependencyContainer(context);
            }
        }

        /// <summary>
        /// Before container is required, we toggle its avaiability via OWIN context.
        /// </summary>
        /// <param name="context"></param>
        private void EnableDependencyContainer(IOwinContext context)
        {
            // The delegate is bound to this instance, so setup uses this middleware's options.
            SetupDependencyContainerAsync containerFactory = SetupDependencyContainerAsyncImpl;

            context.Set(CONTAINER_FACTORY_DELEGATE_KEY, containerFactory);
            // Set before the next middleware runs, so everything downstream sees container
            // support.
            context.Set(CONTAINER_SUPPORTED_KEY, true);
        }

        internal delegate Task SetupDependencyContainerAsync(IOwinContext context);

        private async Task SetupDependencyContainerAsyncImpl(IOwinContext context)
        {
            // Makes setup idempotent: a second call on a ready context returns without building
            // another container.
            if (!context.IsDependencyContainerSupported() || context.IsDependencyContainerReady())
            {
                return;
            }

            // The options' factory supplies the container for this request.
            IUnityContainer unityContainer = await _options.RequestScopedContainerFactory();

            //Detail: Hierarchical manager is critical for MVC Container requests since there is instantiation contention otherwise
            unityContainer.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());

            unityContainer.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            // The container is stored before the ready flag is set.
            context.Set(REQUEST_CONTAINER_KEY, unityContainer);


            //Register the dedicated core service factory for this tenant
            CoreServiceFactory cs = new CoreServiceFactory(unityContainer);
            unityContainer.RegisterInstance<ICoreServiceFactory>(cs, new HierarchicalLifetimeManager());
            // Cast so that a Get<ICoreServiceFactory> lookup finds the stored value.
            context.Set(CORE_FACTORY_KEY, (ICoreServiceFactory)cs);

            // Set last, so a ready context always already holds both the container and the
            // factory.
            context.Set(CONTAINER_READY_KEY, true);
        }

        private void TeardownDependencyContainer(IOwinContext context)
        {
            // If no container was ever built, there is nothing to release.
            if (!context.IsDependencyContainerReady())
            {
                return;
            }

            context.Set<ICoreServiceFactory>(CORE_FACTORY_KEY, null);
            var container = context.Get<IUnityContainer>(REQUEST_CONTAINER_KEY);
            if (container != null)
            {
                // Disposes the request container, then removes its reference from the context.
                container.Dispose();
                context.Set<IUnityContainer>(REQUEST_CONTAINER_KEY, null);
            }

            // The supported flag stays true, so a later GetCoreServiceFactory on this context
            // would build a new container.
            context.Set(CONTAINER_READY_KEY, false);
        }
    }
}
