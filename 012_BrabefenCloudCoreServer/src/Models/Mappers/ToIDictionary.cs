/*
 * Copies an object's public properties into a new dictionary keyed by property name, skipping
 * those that AttributeUtilities.IgnoreProperty flags. FromIDictionary performs the reverse
 * mapping.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class ToIDictionary<TInput> : IMapper<TInput, IDictionary<string, Object>>
    {
        private ICoreServiceFactory _factory;
        public ToIDictionary(Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public IDictionary<string, Object> MapFrom(TInput input)
        {
            return MapFrom(input, null);
        }
        public IDictionary<string, Object> MapFrom(TInput input, Func<IDictionary<string, object>> creator)
        {
            // Uses the runtime type, so properties declared on a derived class are included; a
            // null input throws here.
            Type type = input.GetType();
            Dictionary<string, Object> returnVal = new Dictionary<string, object>();
            foreach (System.Reflection.PropertyInfo property in type.GetProperties())
            {
                if (!Utilities.AttributeUtilities.IgnoreProperty(property))
                {
                    String property_name = property.Name;
                    // Values are stored as the getter returns them, with no conversion.
                    returnVal.Add(property_name, property.GetValue(input));
                }
            }

            return returnVal;
        }
    }
}
