using System.Collections;
using Brabefen.Actions;
using Brabefen.Metabase.Data;

namespace Brabefen.Metabase.Options
{
    /// <summary>What FindAndReplaceAction finds in one property of the records and what it puts in its place.</summary>
    public class FindAndReplaceOptions : ActionOptions
    {
        public string Property { get; set; }
        public string FindValue { get; set; }
        public string ReplaceValue { get; set; }
        public IList FindHistory { get; set; }
        public IList ReplaceHistory { get; set; }
        public bool MatchCase { get; set; }
        public bool MultiLine { get; set; }
        public bool IsXPathQuery { get; set; }
        public PropertyFilterOperand FilterOperand { get; set; }
    }
}
