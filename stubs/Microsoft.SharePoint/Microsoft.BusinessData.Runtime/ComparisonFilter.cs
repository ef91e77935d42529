// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
namespace Microsoft.BusinessData.Runtime
{
    /// <summary>Compares one field of each item with <see cref="Value"/>; a null value filters nothing.</summary>
    public class ComparisonFilter : IFilter
    {
        public enum Comparator
        {
            Equals,
            NotEquals
        }

        public ComparisonFilter(string name, string fieldName, Comparator comparator)
        {
            Name = name;
            FieldName = fieldName;
            Operator = comparator;
        }

        public string Name { get; private set; }
        public string FieldName { get; private set; }
        public Comparator Operator { get; private set; }
        public object Value { get; set; }

        /// <summary>Whether the field value passes the filter.</summary>
        public virtual bool Matches(object fieldValue)
        {
            if (Value == null) return true;
            return Equals(Value, fieldValue) == (Operator == Comparator.Equals);
        }
    }
}
