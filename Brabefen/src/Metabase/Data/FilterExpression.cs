using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Brabefen.Metabase.Data
{
    public enum PropertyFilterOperand
    {
        Contains,
        ContainsSubstring = Contains,
        Exact,
        Equal = Exact,
        StartsWith,
        EndsWith,
        DoesNotContain,
        Equals = Exact,
        BeginsWith = StartsWith
    }

    public enum TypeFilterOperand
    {
        Is,
        IsNot
    }

    /// <summary>A test an item view applies to each item; base filters come with the list and stay when filters are cleared.</summary>
    public abstract class FilterExpression
    {
        public bool IsBaseFilter { get; set; }

        public abstract bool Evaluate(object component);
    }

    /// <summary>Compares the text of one property with a term.</summary>
    public class PropertyFilterExpression : FilterExpression
    {
        public PropertyFilterExpression(PropertyDescriptor property, string term, PropertyFilterOperand operand)
        {
            Property = property;
            Term = term ?? "";
            Operand = operand;
        }

        public PropertyDescriptor Property { get; private set; }
        public string Term { get; private set; }
        public PropertyFilterOperand Operand { get; private set; }
        public bool IsCaseSensitive { get; set; }

        public override bool Evaluate(object component)
        {
            if (Property == null)
                return false;
            object value = Property.GetValue(component);
            string text = value == null ? "" : value.ToString();
            StringComparison comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (Operand)
            {
                case PropertyFilterOperand.Exact: return string.Equals(text, Term, comparison);
                case PropertyFilterOperand.StartsWith: return text.StartsWith(Term, comparison);
                case PropertyFilterOperand.EndsWith: return text.EndsWith(Term, comparison);
                case PropertyFilterOperand.DoesNotContain: return text.IndexOf(Term, comparison) < 0;
                default: return text.IndexOf(Term, comparison) >= 0;
            }
        }

        public override string ToString()
        {
            return Property.DisplayName + " " + Operand + " '" + Term + "'";
        }
    }

    /// <summary>Lets items of a type (and its subtypes) pass, or all others.</summary>
    public class TypeFilterExpression : FilterExpression
    {
        public TypeFilterExpression(TypeFilterOperand operand, Type type)
        {
            Operand = operand;
            Type = type;
        }

        public TypeFilterOperand Operand { get; private set; }
        public Type Type { get; private set; }

        public override bool Evaluate(object component)
        {
            bool isType = Type.IsInstanceOfType(component);
            return Operand == TypeFilterOperand.Is ? isType : !isType;
        }

        public override string ToString()
        {
            return "Type " + (Operand == TypeFilterOperand.Is ? "is " : "is not ") + Type.Name;
        }
    }

    /// <summary>Filters that all must pass.</summary>
    public class FilterExpressionList : List<FilterExpression>
    {
        public FilterExpressionList(IEnumerable<FilterExpression> filters) : base(filters)
        {
        }

        public bool EvaluateAll(object component)
        {
            return this.All(f => f.Evaluate(component));
        }
    }
}
