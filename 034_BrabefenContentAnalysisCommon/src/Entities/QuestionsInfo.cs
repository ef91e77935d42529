/*
 * A question with its integer ID, title and description.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class QuestionsInfo
    {
        public int QuestionID { get; set; }
        public string Title { get; set; }
        public string QuestionDesc { get; set; }
    }
}
