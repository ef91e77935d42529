using Brabefen.Cloud.Scm.Data;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for file analysis
    /// </summary>
    public class FileAnalysisService
    {
        /// <summary>
        /// This function returns the get global queue length.
        /// </summary>
        /// <returns></returns>
        public int GetGlobalQueueLength()
        {
            FileAnalysisData globalQueueInfo = new FileAnalysisData();
            return globalQueueInfo.GetGlobalQueueLength();
        }

        /// <summary>
        /// This function returns the get scanned file count for current tenant.
        /// </summary>
        /// <param name="tenant">tenant id</param>
        /// <returns></returns>
        public int GetScannedFileCountByTenant(string tenant)
        {
            FileAnalysisData globalQueueInfo = new FileAnalysisData();
            return globalQueueInfo.GetScannedFileCountByTenant(tenant);
        }
    }
}
