/*
 * A paragraph with its ID, its text and a separately kept copy of the original text.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ParagraphInfo
    {
        public int ParagraphID { get; set; }
        public string ItemText { get; set; }
        public string OriginalText { get; set; }
    }
}
