/*
 * Paragraph text together with its import and import-skip counters.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusParagraphInfo
    {
        public string ItemText { get; set; }
        public int ImportCounter { get; set; }
        public int ImportSkipCounter { get; set; }
    }
}
