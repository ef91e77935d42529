/*
 * Loads the models CSV into [CA-Models_Staging] through BulkImport, laid out by ModelTableInfo,
 * and returns true even when no file was found.
 */
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// ModelImport
    /// </summary>
    public class ModelImport : ImportBase
    {
        #region Public Methods
        public override bool Import()
        {          
            this.BulkImport<ModelTableInfo>(new ModelTableInfo());
            return true;
        }       
        #endregion   
    }
}
