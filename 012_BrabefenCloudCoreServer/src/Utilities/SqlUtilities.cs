/*
 * Turns .NET values into typed SqlParameters named "@" plus the key. The SqlDbType is chosen from
 * the value's exact runtime type, and dictionaries and any other objects are stored as JSON text.
 * Separately, it lists a type's properties that take part in column mapping, each with a
 * lowercased column name. These lists are kept per type for 24 hours in a shared MemoryCache, so
 * reflection runs once per type per expiry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using Brabefen.Cloud.Core.Server.Storage;
using Newtonsoft.Json;
using TypeNameHandling = Newtonsoft.Json.TypeNameHandling;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class PropertyInfoDTO
    {
        /// <summary>
        /// Pairs a reflected property with its lowercased column name, as built by
        /// GetParticipatingProperties.
        /// </summary>
        public PropertyInfo Prop { get; set; }

        public string ColumnName { get; set; }
    }

    internal class SqlUtilities
    {
        /// <summary>
        /// This cache is static and shared by every caller and thread, and MemoryCache permits
        /// concurrent Get and Set.
        /// </summary>
        private static MemoryCache reflectionCache = new MemoryCache("ReflectionCache");

        internal static SqlParameter GetSqlParameter(string key, object value)
        {
            if (value == null)
            {
                // Null maps to DBNull so the column receives SQL NULL, and the parameter type is
                // left for ADO.NET to infer.
                return new SqlParameter(string.Format("@{0}", key), DBNull.Value);
            }
            else if (value.GetType() == typeof(Int64))
            {
                // The branches compare exact types, so a boxed int does not land here but in the
                // Int branch further down.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.BigInt) { Value = value };
            }
            else if (value.GetType() == typeof(byte[]))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Binary) { Value = value };
            }
            else if (value.GetType() == typeof(Boolean))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Bit) { Value = value };
            }
            else if (value.GetType() == typeof(TimeSpan))
            {
                // A TimeSpan is stored as its tick count, so 1.5 seconds is sent as 15,000,000 in
                // a BigInt column.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.BigInt) { Value = ((TimeSpan)value).Ticks };
            }
            else if (value.GetType() == typeof(DateTime))
            {
                // MinValue is treated as "no date" and sent as NULL. It also lies below the first
                // year that SQL datetime can hold.
                if ((DateTime)value == DateTime.MinValue)
                {
                    return new SqlParameter(string.Format("@{0}", key), DBNull.Value);
                }
                // ToUniversalTime converts Local and Unspecified values as local time, and leaves
                // Utc values unchanged.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.DateTime) { Value = Convert.ToDateTime(value).ToUniversalTime() };
            }
            else if (value.GetType() == typeof(DateTimeOffset))
            {
                DateTimeOffset dto = (DateTimeOffset)value;
                if (dto.Offset == TimeSpan.Zero)
                {
                    // With a zero offset the clock time is already UTC, so it is only marked as
                    // Utc and not shifted.
                    return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.DateTime) { Value = DateTime.SpecifyKind(dto.DateTime, DateTimeKind.Utc) };
                }
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.DateTime) { Value = dto.UtcDateTime };
            }
            else if (value.GetType() == typeof(Decimal))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Decimal) { Value = value };
            }
            else if (value.GetType() == typeof(Single))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Float) { Value = value };
            }
            else if (value.GetType() == typeof(int))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Int) { Value = value };
            }
            else if (value.GetType() == typeof(string))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.NVarChar) { Value = value };
            }
            else if (value.GetType() == typeof(Int16))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.SmallInt) { Value = value };
            }
            else if (value.GetType() == typeof(Byte))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.TinyInt) { Value = value };
            }
            else if (value.GetType() == typeof(Guid))
            {
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.UniqueIdentifier) { Value = value };
            }
            else if (value.GetType().BaseType == typeof(Enum))
            {
                // The unboxing cast requires the enum's underlying type to be int; an enum backed
                // by long or byte throws InvalidCastException here.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.Int) { Value = (int)value };
            }
            else if (typeof(IDictionary<string, string>).IsAssignableFrom(value.GetType()))
            {
                // String dictionaries are written as plain JSON without type names. This branch
                // comes before the object-dictionary branch, which would also accept some of these
                // types.
                string serialized = JsonConvert.SerializeObject(value);
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.NVarChar) { Value = serialized };
            }
            else if (typeof(IDictionary<string, object>).IsAssignableFrom(value.GetType()))
            {
                // essentially hacking the type name into the json to store it, should be faster
                string serialized = JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
                // TypeNameHandling.All writes $type entries with simple assembly names, so the
                // values can be read back as their concrete types.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.NVarChar) { Value = serialized };
            }
            else if (typeof(object).IsAssignableFrom(value.GetType()))
            {
                // essentially hacking the type name into the json to store it, should be faster
                string serialized = JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
                // Every type passes the object check, so any value not matched above, such as a
                // class instance, is stored as indented, type-annotated JSON.
                return new SqlParameter(string.Format("@{0}", key), System.Data.SqlDbType.NVarChar) { Value = serialized };
            }
            throw new Exception("not supported " + value.GetType().ToString() + " for " + key);
        }

        internal static IEnumerable<PropertyInfoDTO> GetParticipatingProperties(Type objectType)
        {
            // The key is the assembly-qualified name, so same-named types in different assemblies
            // get separate entries.
            string key = objectType.AssemblyQualifiedName;
            IEnumerable<PropertyInfoDTO> properties = reflectionCache.Get(key) as IEnumerable<PropertyInfoDTO>;
            // On a cache hit, all callers receive the same list instance.
            if (properties != null) { return properties; }
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Because && binds tighter than ||, a property qualifies if it has public accessors or
            // carries ColumnAttribute. Non-public properties, which GetAccessors() does not
            // report, get in only through the attribute.
            properties =
                (from p in new List<PropertyInfo>(objectType.GetProperties(flags))
                 where !AttributeUtilities.IgnoreProperty(p)
                 where p.GetAccessors() != null && p.GetAccessors().Length > 0 || Attribute.IsDefined(p, typeof(ColumnAttribute))
                 select new PropertyInfoDTO { Prop = p , ColumnName = (ColumnAttribute.GetColumnName(p).ToLower())   }).ToList();

            // The entry has an absolute 24-hour expiry, after which the list is rebuilt. Two
            // concurrent misses may both build a list, and the last Set wins.
            reflectionCache.Set(key, properties, DateTimeOffset.UtcNow.AddHours(24)); //potentially needs to be configurable

            return properties;
        }
    }
}
