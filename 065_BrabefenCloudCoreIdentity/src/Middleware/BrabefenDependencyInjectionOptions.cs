/*
 * Holds the factory that creates each request's Unity container. The constructor, getter and
 * setter all reject null through Guard.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Microsoft.Practices.Unity;
    using Server.Interfaces.Utilities;
    using global::Owin;
    using System.Threading.Tasks;

    /// <summary>
    /// Options for the BrabefenPerRequestContainer.
    /// </summary>
    public class BrabefenDependencyInjectionOptions
    {
        /// <summary>
        /// The DI middleware calls this once per request when its container is first needed.
        /// </summary>
        public delegate Task<IUnityContainer> PerRequestContainerFactory();

        private PerRequestContainerFactory _requestScopedContainerFactory;

        public BrabefenDependencyInjectionOptions(IAppBuilder app, PerRequestContainerFactory requestScopedContainerFactory)
        {
            Guard.ArgumentNotNull(requestScopedContainerFactory, nameof(requestScopedContainerFactory));
            _requestScopedContainerFactory = requestScopedContainerFactory;
        }

        /// <summary>
        /// Provide a func to provide a per request container
        /// </summary>
        public PerRequestContainerFactory RequestScopedContainerFactory
        {
            get
            {
                Guard.ArgumentNotNull(_requestScopedContainerFactory, nameof(_requestScopedContainerFactory));
                return _requestScopedContainerFactory;
            }

            set
            {
                // The null check reports the field name rather than the property name.
                Guard.ArgumentNotNull(value, nameof(_requestScopedContainerFactory));
                _requestScopedContainerFactory = value;
            }
        }
    }
}
