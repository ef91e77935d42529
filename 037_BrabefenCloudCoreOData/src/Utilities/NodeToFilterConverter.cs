using System;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Microsoft.OData.UriParser;

namespace Brabefen.Cloud.Core.OData.Utilities
{
    /// <summary>Translates the nodes of a parsed OData $filter/$orderby into the storage filter tree.</summary>
    public class NodeToFilterConverter : QueryNodeVisitor<IFilterExpression>
    {
        public override IFilterExpression Visit(BinaryOperatorNode nodeIn)
        {
            switch (nodeIn.OperatorKind)
            {
                case BinaryOperatorKind.And:
                    return FilterBuilder.And(nodeIn.Left.Accept(this), nodeIn.Right.Accept(this));
                case BinaryOperatorKind.Or:
                    return FilterBuilder.Or(nodeIn.Left.Accept(this), nodeIn.Right.Accept(this));
            }
            var left = nodeIn.Left.Accept(this);
            var right = nodeIn.Right.Accept(this);
            if (right is ValueNode value && value.Value == null)
            {
                if (nodeIn.OperatorKind == BinaryOperatorKind.Equal) return new CompositeFilterExpression(left, FilterOperand.IsNull, null);
                if (nodeIn.OperatorKind == BinaryOperatorKind.NotEqual) return new CompositeFilterExpression(left, FilterOperand.IsNotNull, null);
            }
            return new CompositeFilterExpression(left, ToOperand(nodeIn.OperatorKind), right);
        }

        public override IFilterExpression Visit(ConvertNode nodeIn) => nodeIn.Source.Accept(this);

        public override IFilterExpression Visit(ConstantNode nodeIn) => new ValueNode(nodeIn.Value);

        public override IFilterExpression Visit(SingleValuePropertyAccessNode nodeIn) => new PropertyNameNode(nodeIn.Property.Name);

        public override IFilterExpression Visit(SingleValueOpenPropertyAccessNode nodeIn) => new PropertyNameNode(nodeIn.Name);

        public override IFilterExpression Visit(SingleValueFunctionCallNode nodeIn)
        {
            var args = nodeIn.Parameters.Select(p => p.Accept(this)).ToArray();
            switch (nodeIn.Name.ToLowerInvariant())
            {
                case "contains": return Like(args, "%", "%");
                case "startswith": return Like(args, "", "%");
                case "endswith": return Like(args, "%", "");
                case "tolower": return new FunctionExpression(FilterFunction.StringToLower, args[0]);
                case "toupper": return new FunctionExpression(FilterFunction.StringToUpper, args[0]);
                case "indexof": return new IndexOfExpression(args[1], args[0]);
                default: throw new NotSupportedException($"The OData function '{nodeIn.Name}' is not supported.");
            }
        }

        public IFilterExpression TranslateOrderBy(OrderByClause orderByClause)
        {
            var orders = new System.Collections.Generic.List<OrderExpression>();
            for (var clause = orderByClause; clause != null; clause = clause.ThenBy)
            {
                var property = clause.Expression.Accept(this) as PropertyNameNode
                    ?? throw new NotSupportedException("Only properties can be ordered by.");
                orders.Add(new OrderExpression(property.PropertyName, clause.Direction == Microsoft.OData.UriParser.OrderByDirection.Descending ? Server.Interfaces.OrderByDirection.Desc : Server.Interfaces.OrderByDirection.Asc));
            }
            return new OrderByExpression(orders);
        }

        private static IFilterExpression Like(IFilterExpression[] args, string before, string after)
        {
            return new CompositeFilterExpression(args[0], FilterOperand.StringContains, new ValueNode(before + (args[1] as ValueNode)?.Value + after));
        }

        private static FilterOperand ToOperand(BinaryOperatorKind kind)
        {
            switch (kind)
            {
                case BinaryOperatorKind.Equal: return FilterOperand.Equals;
                case BinaryOperatorKind.NotEqual: return FilterOperand.NotEquals;
                case BinaryOperatorKind.GreaterThan: return FilterOperand.GreaterThan;
                case BinaryOperatorKind.GreaterThanOrEqual: return FilterOperand.GreaterThanOrEqual;
                case BinaryOperatorKind.LessThan: return FilterOperand.LessThan;
                case BinaryOperatorKind.LessThanOrEqual: return FilterOperand.LessThanOrEqual;
                default: throw new NotSupportedException($"The OData operator '{kind}' is not supported.");
            }
        }
    }
}
