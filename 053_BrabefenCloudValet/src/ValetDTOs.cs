using System;

namespace Brabefen.Cloud.Valet
{
    /// <summary>A storage account the valet provisions.</summary>
    public class StorageAccountDTO
    {
        public string AccountName { get; set; }
        public string Location { get; set; }
    }

    /// <summary>An Azure region a storage account can be placed in.</summary>
    public class AzureResourceLocation
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>An Azure subscription and the tenant it is associated with.</summary>
    public class AzureSubscriptionDTO
    {
        public Guid SubscriptionId { get; set; }
        public string TenantName { get; set; }
    }

    /// <summary>How many of the valet's Azure subscriptions are claimed.</summary>
    public class AzureSubscriptionsClaimStatusDTO
    {
        public int Claimed { get; set; }
        public int Available { get; set; }
    }

    /// <summary>The valet's answer to a storage account exists check.</summary>
    public class CheckStorageAccountNameAvailabilityResult
    {
        public bool NameAvailable { get; set; }
    }
}
