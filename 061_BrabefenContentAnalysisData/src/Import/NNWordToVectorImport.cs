/*
 * Loads word vectors straight into [NN-WordToVector], not a staging table, and only when ModelData
 * reports that no vectors exist yet, so an import that finds vectors present loads nothing.
 */
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Interfaces;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// NNWordToVectorImport
    /// </summary>
    public class NNWordToVectorImport : ImportBase
    {
        #region Public Methods

        /// <summary>
        /// Import
        /// </summary>
        /// <returns></returns>
        public override bool Import()
        {
            // A skipped load still returns true.
            if (!this.IsWordToVectorsExist())
            {
                this.BulkImport<NNWordToVectorTableInfo>(new NNWordToVectorTableInfo());
            }

            return true;
        }

        private bool IsWordToVectorsExist()
        {
            ModelData modelData = new ModelData();
            return modelData.IsVectorsExist();
        }
        #endregion
    }
}
