using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace ResultsService.Controllers
{
    public static class ResultServiceHelper
    {
        /// <summary>Narrows the query to the rows whose columns hold the given values (name eq value, joined by and).</summary>
        public static IQueryOptions AddFilterCriteria(Dictionary<string, string> criteria, IQueryOptions queryOptions)
        {
            return AddFilterCriteria(criteria.Select(c => Tuple.Create(c.Key, c.Value, FilterOption.Equal)).ToList(), queryOptions);
        }

        public static IQueryOptions AddFilterCriteria(List<Tuple<string, string, FilterOption>> criteria, IQueryOptions queryOptions)
        {
            var filters = criteria.Select(ToFilter).ToList();
            if (queryOptions.Where != null)
            {
                filters.Insert(0, queryOptions.Where);
            }
            if (filters.Count == 1)
            {
                queryOptions.Where = filters[0];
            }
            else if (filters.Count > 1)
            {
                queryOptions.Where = FilterBuilder.And(filters[0], filters[1], filters.Skip(2).ToArray());
            }
            return queryOptions;
        }

        private static IFilterExpression ToFilter(Tuple<string, string, FilterOption> criterion)
        {
            switch (criterion.Item3)
            {
                case FilterOption.NotEqual: return FilterBuilder.IsNotEqual(criterion.Item1, criterion.Item2);
                case FilterOption.NotNull: return FilterBuilder.IsNotNull(criterion.Item1);
                case FilterOption.IsNull: return new CompositeFilterExpression(FilterBuilder.Property(criterion.Item1), FilterOperand.IsNull, null);
                default: return FilterBuilder.IsEqual(criterion.Item1, criterion.Item2);
            }
        }
    }
}
