/*
 * Scores for one paragraph against a sub-question and a profile; each model score is nullable, and
 * Determination is a byte code.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ParagraphResultInfo
    {
        public int ParagraphID { get; set; }
        public int SubQuestionID { get; set; }
        public double? FAScore { get; set; }
        public double? HMMScore { get; set; }
        public double? NNScore { get; set; }
        public double? NNScore2{ get; set; }
        public byte Determination { get; set; }
        public int ProfileID { get; set; }
    }
}
