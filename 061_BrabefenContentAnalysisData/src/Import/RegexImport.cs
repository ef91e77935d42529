/*
 * Loads the regex CSV named by DataElement into [WS-Model_Regex_Staging] using
 * RegexModelTableInfo, and returns true whether or not a file was found.
 */
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// RegexModelImport
    /// </summary>
    public class RegexImport : ImportBase
    {
        #region Public Methods

        /// <summary>
        /// Imports this instance.
        /// </summary>
        /// <returns></returns>
        public override bool Import()
        {
            this.BulkImport<RegexModelTableInfo>(new RegexModelTableInfo());
            return true;
        }
        #endregion 
    }
}
