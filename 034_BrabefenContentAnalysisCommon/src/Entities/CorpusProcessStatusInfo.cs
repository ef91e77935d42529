/*
 * Progress snapshot for corpus processing that counts files and items processed, remaining and
 * partially processed, each as a separate integer.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusProcessStatusInfo
    {
        public int NoOfFilesProcessed { get; set; }
        public int NoOfItemsProcessed { get; set; }
        public int NoOfRemainingFiles { get; set; }
        public int NoOfRemainingItems { get; set; }
        public int NoOfFilesPartiallyProcessed { get; set; }
        public int NoOfItemsPartiallyProcessed { get; set; }
    }
}
