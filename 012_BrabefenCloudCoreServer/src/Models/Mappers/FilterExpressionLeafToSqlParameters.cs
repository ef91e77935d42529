/*
 * Turns one leaf of a filter expression into a list holding a single SQL parameter.
 * SqlUtilities.GetSqlParameter builds that parameter from the leaf's property name and value.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class FilterExpressionLeafToSqlParameters
        : IMapper<IFilterExpressionLeaf, IEnumerable<SqlParameter>>
    {
        private Server.Interfaces.ICoreServiceFactory _factory;
        public FilterExpressionLeafToSqlParameters(Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public IEnumerable<SqlParameter> MapFrom(IFilterExpressionLeaf input)
        {
            return MapFrom(input, () => { return new List<SqlParameter>(); });
        }

        public IEnumerable<SqlParameter> MapFrom(IFilterExpressionLeaf input, Func<IEnumerable<SqlParameter>> creator)
        {
            // The creator's result is cast to List<SqlParameter>, so a creator that returns any
            // other collection type throws InvalidCastException. The new parameter is appended to
            // whatever the list already holds.
            var returnVal = (List<SqlParameter>)creator.Invoke();

            returnVal.Add(SqlUtilities.GetSqlParameter(input.PropertyName, input.Value));
            return returnVal;
        }
    }
}
