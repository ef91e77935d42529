using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Storage
{
    public class QueryOptions : IExpandQueryOptions
    {
        private readonly List<IExpandQueryOptions> _expand = new List<IExpandQueryOptions>();
        public IFilterExpression Where { get; set; }
        public IFilterExpression Select { get; set; }
        public IFilterExpression OrderBy { get; set; }
        public int Top { get; set; }
        public int Skip { get; set; }
        public string SearchExpression { get; set; }
        public IFilterExpression NavigationProperty { get; set; }
        public IEnumerable<IExpandQueryOptions> Expand => _expand;
        public void AddExpandQueryOptions(IExpandQueryOptions expand) => _expand.Add(expand);
    }

    /// <summary>Builds filter trees and query options.</summary>
    public static class FilterBuilder
    {
        /// <summary>No filter: every entity.</summary>
        public static readonly IFilterExpression FindAll = null;

        public static PropertyNameNode Property(string name) => new PropertyNameNode(name);

        public static IFilterExpression IsEqual(string property, object value) => Compare(property, FilterOperand.Equals, value);
        public static IFilterExpression IsNotEqual(string property, object value) => Compare(property, FilterOperand.NotEquals, value);
        public static IFilterExpression IsLessThan(string property, object value) => Compare(property, FilterOperand.LessThan, value);
        public static IFilterExpression IsGreaterThanOrEqual(string property, object value) => Compare(property, FilterOperand.GreaterThanOrEqual, value);
        public static IFilterExpression IsLike(string property, string value) => Compare(property, FilterOperand.StringContains, "%" + value + "%");
        public static IFilterExpression Contains(string property, string value) => IsLike(property, value);
        public static IFilterExpression In(string property, object value) => Compare(property, FilterOperand.In, value);
        public static IFilterExpression IsNotNull(string property) => new CompositeFilterExpression(new PropertyNameNode(property), FilterOperand.IsNotNull, null);

        public static IFilterExpression And(IFilterExpression first, IFilterExpression second, params IFilterExpression[] more)
            => Join(new[] { first, second }.Concat(more ?? new IFilterExpression[0]).ToArray(), f => new AndFilterExpression(f));
        public static IFilterExpression Or(IFilterExpression first, IFilterExpression second, params IFilterExpression[] more)
            => Join(new[] { first, second }.Concat(more ?? new IFilterExpression[0]).ToArray(), f => new OrFilterExpression(f));

        public static IFilterExpression Select(IEnumerable<PropertyNameNode> properties) => new SelectExpression(properties);

        public static IQueryOptions QueryOptions() => new QueryOptions();
        public static IQueryOptions QueryOptions(IFilterExpression where) => new QueryOptions { Where = where };
        public static IQueryOptions QueryOptions(IFilterExpression select, IFilterExpression where, IFilterExpression orderBy, int top = 0, int skip = 0)
            => new QueryOptions { Select = select, Where = where, OrderBy = orderBy, Top = top, Skip = skip };

        public static IQueryOptions QueryOptions(IQueryOptions source)
        {
            var copy = new QueryOptions();
            if (source == null) return copy;
            copy.Select = source.Select; copy.Where = source.Where; copy.OrderBy = source.OrderBy; copy.Top = source.Top; copy.Skip = source.Skip;
            foreach (var expand in source.Expand ?? Enumerable.Empty<IExpandQueryOptions>()) copy.AddExpandQueryOptions(expand);
            return copy;
        }

        public static IExpandQueryOptions ExpandQueryOptions() => new QueryOptions();

        private static IFilterExpression Compare(string property, FilterOperand operand, object value)
        {
            return new CompositeFilterExpression(new PropertyNameNode(property), operand, new ValueNode(value));
        }

        private static IFilterExpression Join(IFilterExpression[] filters, Func<IFilterExpression[], IFilterExpression> join)
        {
            var present = (filters ?? new IFilterExpression[0]).Where(f => f != null).ToArray();
            if (present.Length == 0) return null;
            return present.Length == 1 ? present[0] : join(present);
        }
    }
}
