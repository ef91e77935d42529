// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Text.RegularExpressions;

namespace Microsoft.BusinessData.Runtime
{
    /// <summary>Matches the field's text against a pattern where % is any text and _ one character (case-insensitive).</summary>
    public class WildcardFilter : ComparisonFilter
    {
        public WildcardFilter(string name, string fieldName, Comparator comparator) : base(name, fieldName, comparator)
        {
        }

        public override bool Matches(object fieldValue)
        {
            if (Value == null) return true;
            var pattern = "^" + Regex.Escape(Value.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
            var match = fieldValue != null && Regex.IsMatch(fieldValue.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match == (Operator == Comparator.Equals);
        }
    }
}
