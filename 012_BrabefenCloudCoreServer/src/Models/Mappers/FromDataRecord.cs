using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
	/// <summary>
	/// Converts an IDataReader to an Entity
	/// </summary>
	/// <typeparam name="T">The entity type to build.</typeparam>
	public class FromDataRecord<T> : IFromDataRecord<T> where T : ITenantDataEntity
    {
        private ITraceEventProvider _logger;
        private System.Func<T> _creator;
        // The stored JSON names its types (TypeNameHandling.All, written by SqlUtilities.GetSqlParameter); only stored entity types are bound.
        private static readonly KnownTypeBinder Binder = new KnownTypeBinder(typeof(T).Assembly, true, "stored entity");
        public FromDataRecord(Func<T> creator, ITraceEventProvider logger)
        {
            Guard.ArgumentNotNull(creator, "creator");
            Guard.ArgumentNotNull(logger, "logger");
            this._creator = creator;
            this._logger = logger;
        }

        #region Converter Members

        public virtual T MapFrom(IDataRecord input)
        {
            return MapFrom(input, _creator);
        }

        public virtual T MapFrom(IDataRecord input, Func<T> creator)
        {
            var result = creator.Invoke();

            var type = typeof(T);

            var participatingProperties = GetParticipatingProperties(type);

            for (var i = 0; i < input.FieldCount; i++)
            {
                var columnName = input.GetName(i);
                var lcaseName = columnName.ToLower();

                var property = participatingProperties.SingleOrDefault(p => p.ColumnName == lcaseName);
                if (property == null) 
                {
                    continue;
                }

                if (property.Prop == null)
                {
                    continue;
                }

                var prop = property.Prop;

                object fieldValue = null;
                if (!input.IsDBNull(i))
                {
                    fieldValue = input.GetValue(i);
                }
				fieldValue = GetTypedValue(prop, fieldValue);
				prop.SetValue(result, fieldValue);
            }

            return result;

        }
		/// <summary>
		/// Forms an object of the correct type use reflection to build our entites from strongly typed dictionaries.
		/// </summary>
		/// <param name="prop">The property that receives the value.</param>
		/// <param name="fieldValue">The raw value read from the record.</param>
		/// <returns>The value converted to the property's type.</returns>
		private static Object GetTypedValue(PropertyInfo prop, Object fieldValue)
		{
			// We have to do a bit of grunt work here for properties that are collections, to avoid the compiler complaining about the cast when we go deeper.
			if (typeof(IDictionary<string, string>).IsAssignableFrom(prop.PropertyType))
			{
				if (fieldValue == null)
				{
					fieldValue = new Dictionary<string, string>();
				}
				else
				{
					fieldValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(fieldValue as string);
				}
			}
			else if (typeof(IDictionary<string, object>).IsAssignableFrom(prop.PropertyType))
			{
				if (fieldValue == null)
				{
					fieldValue = new Dictionary<string, object>();
				}
				else
				{
					fieldValue = JsonConvert.DeserializeObject<Dictionary<string, object>>(fieldValue as string, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple, SerializationBinder = Binder });
				}
			}
			else if (typeof(TimeSpan).IsAssignableFrom(prop.PropertyType))
			{
				return fieldValue == null ? TimeSpan.Zero : TimeSpan.FromTicks((long) fieldValue);
			}
			else
			{
				var propType = Nullable.GetUnderlyingType(prop.PropertyType) ??
							   prop.PropertyType;
				if (typeof(DateTime).IsAssignableFrom(propType) && fieldValue != null) // DateTimes that do not get resolved are defaulted to DateTime.MinValue, which makes timezone resolution impossible (backdates creation/modification dates of newly created workflows).
				{
					fieldValue = DateTime.SpecifyKind(Convert.ToDateTime(fieldValue), DateTimeKind.Utc);
				}
				else if ((prop.PropertyType.IsClass || prop.PropertyType.IsInterface) && (!prop.PropertyType.IsValueType) && prop.PropertyType != typeof(string) && prop.PropertyType != typeof(byte[]))
				{
					// Anything that is:
					//    An instance of a class, or an instance of an interface
					//    Not a value-type
					//    Not a string
					//    Not a byte array
					if (fieldValue == null)
					{
						return null;
					}
					else
					{
						fieldValue = JsonConvert.DeserializeObject(fieldValue as string, prop.PropertyType, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple, SerializationBinder = Binder });
					}
				}
				
			}
			return fieldValue;
		}


		protected IEnumerable<PropertyInfoDTO> GetParticipatingProperties(Type type)
		{
			return SqlUtilities.GetParticipatingProperties(type);
		}

		#endregion
	}
}
