using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Stubs.Interfaces;
using System;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("ValetStorageScopes")]
    public class ValetStorageScope : SimpleTenantDataEntity
    {
        /// <summary>
        /// The system-created storage scope.
        /// </summary>
        [SqlKey]
        [AzureTableRowKey]
        public string StorageScope { get; set; }

        /// <summary>
        /// The storage account where this scope resides.
        /// </summary>
        public string StorageAccount { get; set; }

        /// <summary>
        /// Indicates whether the scope is currently in use.
        /// </summary>
        public ValetScopeStatus ScopeStatus { get; set; }

        /// <summary>
        /// Indicates whether an external service generated the scope.
        /// </summary>
        public Boolean IsExternalScope { get; set; }

        /// <summary>
        /// A token created and passed in by an external service.
        /// </summary>
        public string ExternalScopeToken { get; set; }

        /// <summary>
        /// An optional note.
        /// </summary>
        public string Note { get; set; }
    }
}
