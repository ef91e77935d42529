/*
 * Loads the sub-question tenant CSV into [CA-SubQuestion_Tenants_Staging] through BulkImport with
 * QuestionTenantTableInfo, and returns true even when the file is skipped.
 */
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// QuestionTenantImport
    /// </summary>
    public class QuestionTenantImport : ImportBase
    {
        #region Public Methods
        public override bool Import()
        {
            this.BulkImport<QuestionTenantTableInfo>(new QuestionTenantTableInfo());
            return true;
        }

        #endregion
    }
}
