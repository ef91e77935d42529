/*
 * Fills an object's public properties from a string-keyed dictionary, matching keys to property
 * names without regard to case and converting each value to the property's type. The one-argument
 * overload gets the target instance from the service factory. Properties with no matching key keep
 * the value the created instance already had.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class FromIDictionary<TOutput>
         : IMapper<IDictionary<string, Object>, TOutput>
    {
        private Server.Interfaces.ICoreServiceFactory _factory;
        public FromIDictionary(Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }
        public virtual TOutput MapFrom(IDictionary<string, Object> input)
        {
            return MapFrom(input, () => { return _factory.Resolve<TOutput>(); });
        }
        public virtual TOutput MapFrom(IDictionary<string, object> input, Func<TOutput> creator)
        {
            TOutput returnVal = creator.Invoke();
            System.Reflection.PropertyInfo[] properties = returnVal.GetType().GetProperties();
            foreach (System.Reflection.PropertyInfo property in properties)
            {
                // If two keys differ only in case, First takes whichever one the dictionary
                // enumerates first.
                if (input.Any(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    KeyValuePair<string, Object> kvp = input.First(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase));
                    // Because of Nullable<T> properties we need to likely unbox the property type
                    Type propType = returnVal.GetType().GetProperty(property.Name).PropertyType;
                    // Convert.ChangeType cannot target a Nullable type directly, so for a
                    // Nullable<int> property the conversion target is int; a long 5 becomes int 5.
                    Type conversionType = Nullable.GetUnderlyingType(propType) ?? propType;
                    // A null value is assigned without conversion. A value that cannot be
                    // converted makes Convert.ChangeType throw.
                    Object transVal = kvp.Value == null ? null : Convert.ChangeType(kvp.Value, conversionType);

                    returnVal.GetType().GetProperty(property.Name).SetValue(returnVal, transVal);
                }
            }
            return returnVal;
        }
    }
}
