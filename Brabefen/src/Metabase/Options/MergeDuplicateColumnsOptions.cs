using System.Collections.Generic;
using Brabefen.Actions;

namespace Brabefen.Metabase.Options
{
    /// <summary>The columns MergeDuplicateColumnsAction merges, the column it writes and what it puts between different values.</summary>
    public class MergeDuplicateColumnsOptions : ActionOptions
    {
        public List<string> SourceProperties { get; set; } = new List<string>();
        public string TargetProperty { get; set; }
        public string Separator { get; set; } = "; ";
    }
}
