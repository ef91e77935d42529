/*
 * Turns an entity into one SqlParameter per participating property, stamping its Created and
 * LastModified times first. Property discovery and parameter building are delegated to
 * SqlUtilities, so the column set is the same one FromDataRecord uses when reading rows back.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Collections;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    /// <summary>
    /// Converts (from the object) to an ADO.NET Params array.
    /// </summary>
    /// <typeparam name="TInput">The entity type to convert.</typeparam>
    public class ToSqlParameters<TInput> : IEntityToSqlParameters<TInput>
       where TInput : ITenantDataEntity
    {
        public ToSqlParameters()
        {
        }

        /// <summary>
        /// The factory argument is ignored; this behaves like the default constructor.
        /// </summary>
        [Obsolete("Factory is no longer required, please use the default constructor instead.")]
        public ToSqlParameters(ICoreServiceFactory factory)
        {
        }

        #region IEntityToSqlParameters<TInput> Members

        /// <summary>
        /// Converts (from the entity object) to an ADO.NET Params array.
        /// </summary>
        /// <param name="input">The entity to convert.</param>
        /// <returns>The parameters for the participating properties.</returns>
        public IEnumerable<SqlParameter> MapFrom(TInput input)
        {
            // Uses the runtime type rather than TInput, so properties declared on a subclass are
            // included.
            var type = input.GetType();

            var entityInput = input as ITenantDataEntity;
            if (entityInput != null)
            {
                // Created is filled only when unset, so saving an existing row keeps its creation
                // time, while LastModified is reset on every call; both writes change the input
                // object itself.
                if (entityInput.Created == null)
                {
                    entityInput.Created = DateTime.UtcNow;
                }

                entityInput.LastModified = DateTime.UtcNow;
            }

            var participatingProperties = GetParticipatingProperties(type);

            var parameters = new List<SqlParameter>();
            foreach (var propertyInfoDto in participatingProperties)
            {
                var prop = propertyInfoDto.Prop;
                var columnName = propertyInfoDto.ColumnName;

                // The parameter is named after the column, while SourceColumn carries the property
                // name.
                SqlParameter param = GetSqlParameter(columnName, prop.GetValue(input));
                param.SourceColumn = prop.Name;
                parameters.Add(param);
            }

            return parameters;
        }

        #endregion IEntityToSqlParameters<TInput> Members

        protected IEnumerable<PropertyInfoDTO> GetParticipatingProperties(Type type)
        {
            return SqlUtilities.GetParticipatingProperties(type);
        }

        protected SqlParameter GetSqlParameter(string key, object value)
        {
            return SqlUtilities.GetSqlParameter(key, value);
        }

    }
}
