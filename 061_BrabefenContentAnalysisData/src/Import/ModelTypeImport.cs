/*
 * Loads the model type CSV into [CA-ModelTypes_Staging] using ModelTypeTableInfo's fields, and
 * reports true even if the file was skipped.
 */
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// ModelTypeImport
    /// </summary>
    public class ModelTypeImport : ImportBase
    {
        #region Public Methods
        public override bool Import()
        {
            this.BulkImport<ModelTypeTableInfo>(new ModelTypeTableInfo());
            return true;
        }

        #endregion
    }
}
