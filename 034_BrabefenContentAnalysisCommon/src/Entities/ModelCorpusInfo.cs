/*
 * One corpus item as a model sees it: the text, the expected answer, two model result scores, and
 * the trained and tested item IDs.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ModelCorpusInfo
    {
        public int ItemID { get; set; }
        public string ItemText { get; set; }
        public int ItemAnswer { get; set; }
        public double ModelResult { get; set; }
        public double ModelResult2 { get; set; }
        public int TrainedItemID { get; set; }
        public int TestedItemID { get; set; }
    }
}
