/*
 * Row layout for [CA-SubQuestions_Staging]; field order must match the CSV's column order.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[CA-SubQuestions_Staging]")]
    public class QuestionTableInfo
    {
        public int SubQuestionID;
        public string Title;
        public string SubQuestionDesc;
    }
}
