// Stands in for Unity.WebApi's UnityDependencyResolver (Microsoft.Practices.Unity.WebApi, not served by NuGet).
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;

namespace Microsoft.Practices.Unity.WebApi
{
    /// <summary>Resolves Web API services and controllers from a Unity container; a request scope resolves from the same
    /// container and leaves it undisposed (as the library's UnityDependencyResolver; per-request child containers are its
    /// hierarchical resolver's), so instances registered with a HierarchicalLifetimeManager stay visible to controllers.</summary>
    public class UnityDependencyResolver : IDependencyResolver
    {
        private readonly IUnityContainer _container;
        private readonly bool _ownsContainer = true;

        public UnityDependencyResolver(IUnityContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        private UnityDependencyResolver(IUnityContainer container, bool ownsContainer) : this(container)
        {
            _ownsContainer = ownsContainer;
        }

        public IDependencyScope BeginScope() => new UnityDependencyResolver(_container, false);

        public object GetService(Type serviceType)
        {
            // Web API asks for many optional services: an interface nobody registered is not there; concrete types (controllers) are built.
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !_container.IsRegistered(serviceType))
                return null;
            try
            {
                return _container.Resolve(serviceType);
            }
            catch (ResolutionFailedException) when (!serviceType.IsClass || serviceType.IsAbstract)
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (!_container.IsRegistered(serviceType))
                return new object[0];
            try
            {
                return _container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new object[0];
            }
        }

        public void Dispose()
        {
            if (_ownsContainer)
                _container.Dispose();
        }
    }
}
