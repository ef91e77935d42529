using System.Collections.Generic;
using Brabefen.Actions;

namespace Brabefen.Metabase.Options
{
    /// <summary>What ExtractContentAction looks for in a source property and where it writes what it finds.</summary>
    public class ExtractContentOptions : ActionOptions
    {
        /// <summary>XPath first: the dialog's default.</summary>
        public enum SearchLogic
        {
            XPath,
            RegularExpression,
            Textual,
            Custom
        }

        /// <summary>For XPath: the matched nodes' text only, or their markup too.</summary>
        public enum ReturnDetail
        {
            ContentOnly,
            ContentAndMarkup
        }

        /// <summary>For XPath: the first match, or all matches joined by the separator.</summary>
        public enum ReturnFormat
        {
            FirstMatch,
            AllMatches
        }

        public string SearchExpression { get; set; }
        public List<string> SearchHistory { get; set; } = new List<string>();
        public string SourceProperty { get; set; }
        public string TargetProperty { get; set; }
        public SearchLogic Logic { get; set; }
        public ReturnDetail Detail { get; set; }
        public ReturnFormat Format { get; set; }
        public string Separator { get; set; } = "";
        public bool MatchCase { get; set; }
        public bool Multiline { get; set; }
        public bool Recursive { get; set; }
        /// <summary>The source holds HTML, read as XHTML before an XPath search.</summary>
        public bool SearchHtml { get; set; }

        /// <summary>Whether extracting for several selected items asks first.</summary>
        public bool DisplayMultiItemWarning { get; set; } = true;
    }
}
