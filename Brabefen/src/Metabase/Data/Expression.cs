using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Brabefen.Metabase.Data
{
    public enum ExpressionCondition
    {
        [Description("Contains all of")]
        AllTokens,
        [Description("Contains any of")]
        AnyToken,
        [Description("Contains the phrase")]
        ExactPhrase,
        [Description("Contains none of")]
        NoTokens
    }

    /// <summary>A text test over space-separated tokens (or the whole phrase).</summary>
    public class Expression
    {
        public string Tokens { get; set; }
        public ExpressionCondition Condition { get; set; }
        public bool MatchCase { get; set; }

        public string DisplayName
        {
            get
            {
                var description = (DescriptionAttribute)Attribute.GetCustomAttribute(typeof(ExpressionCondition).GetField(Condition.ToString()), typeof(DescriptionAttribute));
                return description.Description + " '" + Tokens + "'" + (MatchCase ? " (match case)" : "");
            }
        }

        public bool Evaluate(string text)
        {
            text = text ?? "";
            StringComparison comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string[] tokens = (Tokens ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (Condition)
            {
                case ExpressionCondition.AnyToken: return tokens.Any(t => text.IndexOf(t, comparison) >= 0);
                case ExpressionCondition.ExactPhrase: return text.IndexOf(Tokens ?? "", comparison) >= 0;
                case ExpressionCondition.NoTokens: return !tokens.Any(t => text.IndexOf(t, comparison) >= 0);
                default: return tokens.All(t => text.IndexOf(t, comparison) >= 0);
            }
        }
    }

    /// <summary>Expressions that all must hold.</summary>
    public class ExpressionList : List<Expression>
    {
        public void Append(Expression expression)
        {
            Add(expression);
        }

        public bool Evaluate(string text)
        {
            return this.All(e => e.Evaluate(text));
        }
    }
}
