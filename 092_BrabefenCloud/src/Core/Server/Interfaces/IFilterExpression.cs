using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>A node of a query's filter, select or order-by tree.</summary>
    public interface IFilterExpression
    {
        IEnumerable<IFilterExpression> Children { get; }
    }

    /// <summary>A comparison of a property with a value.</summary>
    public interface IFilterExpressionLeaf : IFilterExpression
    {
        string PropertyName { get; }
        object Value { get; }
    }

    public interface IOperationExpression : IFilterExpression
    {
        FilterOperand Operand { get; }
    }

    public interface IFunctionExpression : IFilterExpression
    {
        FilterFunction Function { get; }
    }

    public enum FilterOperand
    {
        Equals, NotEquals, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, StringContains, IsNull, IsNotNull,
        Equal, NotEqual, GreaterThanEqualTo, LessThanEqualTo, Contains,
        // the value is one of the property's values (050 Google: 'id' in parents)
        In,
    }

    public enum FilterFunction { StringToLower, StringToUpper, IndexOf }

    public enum OrderByDirection { Asc, Desc }

    public abstract class FilterExpression : IFilterExpression
    {
        public virtual IEnumerable<IFilterExpression> Children => Enumerable.Empty<IFilterExpression>();
    }

    /// <summary>Children joined by one operator (and, or, list of select or order-by items).</summary>
    public abstract class ListFilterExpression : FilterExpression
    {
        protected ListFilterExpression(IEnumerable<IFilterExpression> children)
        {
            Items = children.Where(c => c != null).ToList();
        }
        public List<IFilterExpression> Items { get; }
        public override IEnumerable<IFilterExpression> Children => Items;
    }

    public class AndFilterExpression : ListFilterExpression
    {
        public AndFilterExpression(params IFilterExpression[] children) : base(children) { }
    }

    public class OrFilterExpression : ListFilterExpression
    {
        public OrFilterExpression(params IFilterExpression[] children) : base(children) { }
    }

    public class SelectExpression : ListFilterExpression
    {
        public SelectExpression(IEnumerable<PropertyNameNode> properties) : base(properties) { }
    }

    public class OrderByExpression : ListFilterExpression
    {
        public OrderByExpression(IEnumerable<OrderExpression> orders) : base(orders) { }
    }

    /// <summary>Left operand right, or a unary operator on one side.</summary>
    public class CompositeFilterExpression : FilterExpression, IOperationExpression, IFilterExpressionLeaf
    {
        public CompositeFilterExpression(IFilterExpression left, FilterOperand operand, IFilterExpression right)
        {
            Left = left; Operand = operand; Right = right;
        }
        public IFilterExpression Left { get; }
        public IFilterExpression Right { get; }
        public FilterOperand Operand { get; }
        public bool IsUnary => Left == null || Right == null;
        public string PropertyName => (Left as PropertyNameNode)?.PropertyName;
        public object Value => (Right as ValueNode)?.Value;
        public override IEnumerable<IFilterExpression> Children => new[] { Left, Right }.Where(c => c != null);
    }

    public class FunctionExpression : FilterExpression, IFunctionExpression
    {
        public FunctionExpression(FilterFunction function, IFilterExpression argument)
        {
            Function = function; Argument = argument;
        }
        public FilterFunction Function { get; }
        public IFilterExpression Argument { get; }
        public override IEnumerable<IFilterExpression> Children => new[] { Argument }.Where(c => c != null);
    }

    public class IndexOfExpression : FunctionExpression
    {
        public IndexOfExpression(IFilterExpression searchText, IFilterExpression searchLocation) : base(FilterFunction.IndexOf, searchText)
        {
            SearchText = searchText; SearchLocation = searchLocation;
        }
        public IFilterExpression SearchText { get; }
        public IFilterExpression SearchLocation { get; }
        public override IEnumerable<IFilterExpression> Children => new[] { SearchText, SearchLocation }.Where(c => c != null);
    }

    public class OrderExpression : FilterExpression
    {
        public OrderExpression(string propertyName, OrderByDirection direction)
        {
            Left = new PropertyNameNode(propertyName); Right = new DirectionNode(direction);
        }
        public string PropertyName => ((PropertyNameNode)Left).PropertyName;
        public IFilterExpression Left { get; }
        public IFilterExpression Right { get; }
        public override IEnumerable<IFilterExpression> Children => new[] { Left, Right };
    }

    public class PropertyNameNode : FilterExpression
    {
        public PropertyNameNode(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; }
    }

    public class ValueNode : FilterExpression
    {
        public ValueNode(object value) { Value = value; }
        public object Value { get; }
    }

    public class DirectionNode : FilterExpression
    {
        public DirectionNode(OrderByDirection direction) { Direction = direction; }
        public OrderByDirection Direction { get; }
    }
}
