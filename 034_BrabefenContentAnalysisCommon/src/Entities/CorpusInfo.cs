/*
 * One corpus item: its ID, the ID of the source it came from, and its text.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusInfo
    {
        public int ItemID { get; set; }
        public int SourceID { get; set; }
        public string ItemText { get; set; }
    }
}
