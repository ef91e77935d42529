/*
 * Reflection helpers used by the model classes: one gives a type's default value, and the other
 * maps each platform id to the properties tagged with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brabefen.Cloud.Platform
{
    public static class TypeExtensions
    {
        public static object GetDefaultValue(this Type type)
        {
            // Value types get a zeroed instance, for example 0 for int or false for bool;
            // Nullable<T> yields null.
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            else
            {
                return null;
            }
        }


        public static IDictionary<string, IList<PropertyInfo>> DiscoverTypeWellKnownProperties(this Type type)
        {
            Dictionary<string, IList<PropertyInfo>> dic = new Dictionary<string, IList<PropertyInfo>>();

            List<PropertyInfo> list = type.GetRuntimeProperties().Where(p => p.GetCustomAttribute<Schema.PlatformPropertyAttribute>() != null).ToList();

            foreach (PropertyInfo p in list)
            {
                string id = p.GetCustomAttribute<Schema.PlatformPropertyAttribute>().Id;

                // Properties that share an id go into one list in discovery order, so two
                // properties tagged cntly.properties.id give one entry with two items.
                if (dic.ContainsKey(id))
                {
                    dic[id].Add(p);
                }
                else
                {
                    dic.Add(id, new List<PropertyInfo> { p });
                }
            }

            return dic;
        }

    }
}
