using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brabefen.Data.Filters
{
    public enum FilterOperand
    {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        StartsWith,
        EndsWith
    }

    public enum ExpressionLogic
    {
        And,
        Or
    }

    public interface IFilterExpression
    {
        /// <summary>True when the object passes the filter.</summary>
        bool Evaluate(object component);
    }

    /// <summary>
    /// Tests one property of objects of a given type against a value; objects of other types pass untouched
    /// (when ignoreOtherTypes) or fail.
    /// </summary>
    public class FilterExpression : IFilterExpression
    {
        public FilterExpression(FilterOperand operand, Type appliesToType, string propertyName, object value, bool ignoreOtherTypes, bool caseSensitive)
        {
            Operand = operand;
            AppliesToType = appliesToType;
            PropertyName = propertyName;
            Value = value;
            IgnoreOtherTypes = ignoreOtherTypes;
            CaseSensitive = caseSensitive;
        }

        public FilterOperand Operand { get; private set; }
        public Type AppliesToType { get; private set; }
        public string PropertyName { get; private set; }
        public object Value { get; private set; }
        public bool IgnoreOtherTypes { get; private set; }
        public bool CaseSensitive { get; private set; }

        public bool Evaluate(object component)
        {
            if (component == null || !AppliesToType.IsInstanceOfType(component))
                return IgnoreOtherTypes;
            PropertyInfo property = component.GetType().GetProperty(PropertyName);
            if (property == null)
                throw new ArgumentException(component.GetType().Name + " has no property " + PropertyName);
            string actual = Convert.ToString(property.GetValue(component, null)) ?? "";
            string expected = Convert.ToString(Value) ?? "";
            StringComparison comparison = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (Operand)
            {
                case FilterOperand.Equals: return string.Equals(actual, expected, comparison);
                case FilterOperand.NotEquals: return !string.Equals(actual, expected, comparison);
                case FilterOperand.Contains: return actual.IndexOf(expected, comparison) >= 0;
                case FilterOperand.NotContains: return actual.IndexOf(expected, comparison) < 0;
                case FilterOperand.StartsWith: return actual.StartsWith(expected, comparison);
                default: return actual.EndsWith(expected, comparison);
            }
        }
    }

    /// <summary>Expressions joined with And or Or; an empty list lets everything pass.</summary>
    public class FilterExpressionList : List<IFilterExpression>, IFilterExpression
    {
        public FilterExpressionList(ExpressionLogic logic)
        {
            Logic = logic;
        }

        public ExpressionLogic Logic { get; private set; }

        public bool Evaluate(object component)
        {
            if (Count == 0)
                return true;
            return Logic == ExpressionLogic.And ? this.All(e => e.Evaluate(component)) : this.Any(e => e.Evaluate(component));
        }
    }
}
