// Stands in for Unity.Mvc's UnityDependencyResolver and UnityFilterAttributeFilterProvider (Microsoft.Practices.Unity.Mvc, not served by NuGet).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Microsoft.Practices.Unity.Mvc
{
    /// <summary>Resolves MVC services and controllers from a Unity container; unregistered interfaces resolve to null, as MVC expects.</summary>
    public class UnityDependencyResolver : IDependencyResolver
    {
        private readonly IUnityContainer _container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public object GetService(Type serviceType)
        {
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !_container.IsRegistered(serviceType))
            {
                return null;
            }

            try
            {
                return _container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType) => _container.ResolveAll(serviceType);
    }

    /// <summary>The MVC filter-attribute provider that lets Unity inject the properties of each filter.</summary>
    public class UnityFilterAttributeFilterProvider : FilterAttributeFilterProvider
    {
        private readonly IUnityContainer _container;

        public UnityFilterAttributeFilterProvider(IUnityContainer container)
        {
            _container = container;
        }

        protected override IEnumerable<FilterAttribute> GetControllerAttributes(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
        {
            return base.GetControllerAttributes(controllerContext, actionDescriptor).Select(BuildUp).ToList();
        }

        protected override IEnumerable<FilterAttribute> GetActionAttributes(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
        {
            return base.GetActionAttributes(controllerContext, actionDescriptor).Select(BuildUp).ToList();
        }

        private FilterAttribute BuildUp(FilterAttribute attribute)
        {
            _container.BuildUp(attribute.GetType(), attribute);
            return attribute;
        }
    }
}
