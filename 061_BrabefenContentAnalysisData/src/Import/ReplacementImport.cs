/*
 * Loads the replacements CSV named by DataElement into [CA-Replacements_Staging], with
 * ReplacementTableInfo as the row type, and returns true even when no file name was present.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// ReplacementImport
    /// </summary>
    public class ReplacementImport : ImportBase
    {
        #region Public Methods

        /// <summary>
        /// Imports this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Import()
        {
          this.BulkImport<ReplacementTableInfo>(new ReplacementTableInfo());
          return true;
        }

        #endregion
    }
}
