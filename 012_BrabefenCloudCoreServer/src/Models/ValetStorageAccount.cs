/*
 * ValetStorageAccount is a record in the ValetStorageAccounts table, keyed by StorageAccount in
 * both SQL and Azure tables.
 */
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Stubs.Interfaces;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("ValetStorageAccounts")]
    public class ValetStorageAccount : SimpleTenantDataEntity
    {
        /// <summary>
        /// New records default to the core tenant.
        /// </summary>
        public ValetStorageAccount()
        {
            Tenant = "core";
        }

        [SqlKey]
        [AzureTableRowKey]
        public string StorageAccount { get; set; }
        public ValetAccountStatus AccountStatus { get; set; }
        public string ConfigKeyName { get; set; }
        public string Note { get; set; }
    }
}
