using System;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("ValetScopeTokens")]
    public class ValetScopeToken : SimpleTenantDataEntity
    {
        /// <summary>
        /// A key for accessing the storage table.
        /// </summary>
        [SqlKey]
        [AzureTableRowKey]
        public Guid TokenId { get; set; }

        /// <summary>
        /// The storage scope for the token.
        /// </summary>
        public string StorageScope { get; set; }

        /// <summary>
        /// The storage account of the storage scope for the token.
        /// </summary>
        public string StorageAccount { get; set; }

        /// <summary>
        /// Current status of the token.
        /// </summary>
        public Brabefen.Cloud.Core.Server.Interfaces.ValetTokenStatus TokenStatus { get; set; }

        /// <summary>
        /// The name of the resource on the other end of the token.
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// The platform of the resource on the other end of the token.
        /// </summary>
        public Brabefen.Cloud.Core.Server.Interfaces.ResourceType ResourceType { get; set; }

        /// <summary>
        /// The token value.
        /// </summary>
        public string TokenValue { get; set; }

        /// <summary>
        /// A supplemental note field.
        /// </summary>
        public string Note { get; set; }

        public static TimeSpan GetTokenLifeSpan()
        {
            return TimeSpan.FromHours(24);
        }

        public bool IsExpired()
        {
            if (TokenStatus == Brabefen.Cloud.Core.Server.Interfaces.ValetTokenStatus.Expired) { return true; }
            return (Created.GetValueOrDefault().ToUniversalTime().Add(GetTokenLifeSpan()) <= DateTime.UtcNow);
        }
    }
}
