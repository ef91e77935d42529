namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Microsoft.Owin;
    using Microsoft.Practices.Unity;
    using Server.Interfaces;
    using System;

    /// <summary>
    /// Reads and drives the per-request container state that the dependency-injection middleware
    /// stores in the OWIN context. The flags are read with Get&lt;bool&gt;, which yields false when
    /// the key is absent, so a request that skipped that middleware reports neither supported nor
    /// ready. The two public getters build the container on first use by calling the stored setup
    /// delegate. Without the middleware that path throws InvalidOperationException.
    /// </summary>
    public static class IOwinContextExtensions
    {
        /// <summary>
        /// Is container even supported?
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsDependencyContainerSupported(this IOwinContext context)
        {
            // The constant keys are the same whatever type argument closes the middleware type, so
            // the base options type is used only to reach them.
            return context.Get<bool>(BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.CONTAINER_SUPPORTED_KEY);
        }

        /// <summary>
        /// Get core service factory for this request.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static ICoreServiceFactory GetCoreServiceFactory(this IOwinContext context)
        {
            if (!context.IsDependencyContainerReady())
            {
                // The container is built lazily on the first request for it.
                context.SetupDependencyContainer();
            }

            return context.Get<ICoreServiceFactory>(BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.CORE_FACTORY_KEY);
        }

        /// <summary>
        /// Get the container for this request
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IUnityContainer GetDependencyContainer(this IOwinContext context)
        {
            if (!context.IsDependencyContainerReady())
            {
                context.SetupDependencyContainer();
            }

            return context.Get<IUnityContainer>(BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.REQUEST_CONTAINER_KEY);
        }

        /// <summary>
        /// It is ready?
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        internal static bool IsDependencyContainerReady(this IOwinContext context)
        {
            // Ready becomes true only after setup stored both the container and the factory, and
            // false again after teardown.
            return context.Get<bool>(BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.CONTAINER_READY_KEY);
        }

        /// <summary>
        /// Performs internal setup if not set.
        /// </summary>
        /// <param name="context"></param>
        internal static void SetupDependencyContainer(this IOwinContext context)
        {
            if (!context.IsDependencyContainerSupported())
            {
                throw new InvalidOperationException("DependencyContainer is not supported - please be sure you are using BrabefenDependencyInjection middle-ware.");
            }
            // The delegate is the one the middleware stored for this request.
            var containerFactoryDelegate = context.Get<BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.SetupDependencyContainerAsync>(BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>.CONTAINER_FACTORY_DELEGATE_KEY);
            // The returned task is not awaited. The values are present right after this call only
            // when setup finished synchronously, which happens when the container factory returns
            // a completed task.
            containerFactoryDelegate(context);
        }
    }
}
