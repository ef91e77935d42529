using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Brabefen.Metabase.DataTypes
{
    public static class DataTypeUtils
    {
        /// <summary>The smart data types (classes implementing ISmartDataType) of the loaded assemblies, in load order.</summary>
        public static Type[] LoadSmartDataTypes()
        {
            return Utilities.LoadedTypes.All().Where(t => t.IsClass && !t.IsAbstract && typeof(ISmartDataType).IsAssignableFrom(t)).ToArray();
        }

        /// <summary>The type's DisplayName attribute, or its name.</summary>
        public static string ReadDisplayNameAttribute(Type type)
        {
            DisplayNameAttribute attribute = (DisplayNameAttribute)Attribute.GetCustomAttribute(type, typeof(DisplayNameAttribute));
            return attribute == null ? type.Name : attribute.DisplayName;
        }
    }
}
