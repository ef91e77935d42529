/*
 * Holds one row of the storage capacity metrics table named by its TableEntity attribute:
 * PartitionKey and RowKey identify the row, and the remaining properties carry the reported
 * capacity, container count and object count.
 */
namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>
    /// This is the default metric refered to $MetricsCapacityBlob in https://msdn.microsoft.com/en-us/library/hh343258.aspx
    /// </summary>
    [TableEntity("$MetricsCapacityBlob")]
    internal class CapacityMetric
    {
        #region Constants
        private const string STORAGE_CAPACITY_TABLE_NAME = "$MetricsCapacityBlob";
        #endregion

        #region Public Properties
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public long Capacity { get; set; }
        public int ContainerCount { get; set; }
        public int ObjectCount { get; set; }
        #endregion

        #region Public Constructors
        public CapacityMetric() { }
        #endregion
    }
}
