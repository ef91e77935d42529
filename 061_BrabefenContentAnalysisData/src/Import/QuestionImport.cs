/*
 * Loads the sub-question CSV named by DataElement into [CA-SubQuestions_Staging], with
 * QuestionTableInfo fields as columns, and returns true even when no file was given.
 */
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// QuestionImport
    /// </summary>
    public class QuestionImport : ImportBase
    {
        #region Public Methods


        /// <summary>
        /// Imports this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Import()
        {
            this.BulkImport<QuestionTableInfo>(new QuestionTableInfo());
            return true;
        }
        #endregion
    }
}
