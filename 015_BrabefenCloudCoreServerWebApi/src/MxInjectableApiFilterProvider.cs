using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Brabefen.Cloud.Core.Server.WebApi
{
    public class MxInjectableApiFilterProvider : IFilterProvider
    {
        private readonly ICoreServiceFactory _factory;
        private readonly MethodInfo _setAttributesMethod;

        public MxInjectableApiFilterProvider(ICoreServiceFactory factory)
        {
            //Factory is a singleton. Therefore, do not cache filter instances; use it to create them.
            _factory = factory;

            MethodInfo method = this.GetType().GetMethod("SetAttributes", BindingFlags.Static | BindingFlags.NonPublic);
            this._setAttributesMethod = method;
        }

        //Filter attributes are examined and filter instances are created by the factory
        //to go along with those attributes. Attributes are set on those instances
        //instead of constructing instances using those attributes directly.
        public IEnumerable<FilterInfo> GetFilters(HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            Collection<IBrabefenFilterAttribute> actionAttributes = actionDescriptor.GetCustomAttributes<IBrabefenFilterAttribute>(inherit: true);
            // A controller-level attribute applies unless the action has its own of the same filter type.
            Collection<IBrabefenFilterAttribute> attributes = new Collection<IBrabefenFilterAttribute>(
                actionDescriptor.ControllerDescriptor.GetCustomAttributes<IBrabefenFilterAttribute>(inherit: true)
                    .Where(c => !actionAttributes.Any(a => a.FilterType == c.FilterType))
                    .Concat(actionAttributes)
                    .ToList());
            // Group attributes by type so we can process them by type (and not break AllowMultiple).
            var attributeSets = attributes.GroupBy(p => p.FilterType);

            foreach (var set in attributeSets)
            {
                var service = Activator.CreateInstance(set.Key, this._factory) as IFilter;
                // Copy the set since passing it as-is (and it being a linq expression) passes a reference
                // type (EnumerableReadOnlyCollection) which gets iterated over by reference and therefore
                // defeats the purpose of grouping types.
                IBrabefenFilterAttribute[] setAttributes = set.ToArray();
                _setAttributesMethod.MakeGenericMethod(set.First().GetType()).Invoke(null, new object[] { service, setAttributes });
                yield return new FilterInfo(service, FilterScope.Global);
            }
        }

        //Invoked through a MethodInfo because we only know the Type the filters are at runtime (not compile time).
        //Attributes are cast to their type-specific interface and passed into the filters.
        static void SetAttributes<T>(object service, IEnumerable<IBrabefenFilterAttribute> attributes)
            where T : IBrabefenFilterAttribute
        {
            var customFilter = service as IBrabefenFilter <T>;
            if (customFilter != null)
                customFilter.Attributes = attributes.Cast<T>().ToArray();
        }
    }
}
