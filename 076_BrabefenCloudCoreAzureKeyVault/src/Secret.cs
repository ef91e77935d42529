/*
 * Holds one vault secret's name and value; GetSecrets returns a list of these.
 */
namespace Brabefen.Cloud.Core.AzureKeyVault
{
    public class Secret
    {
        public string Name { get; set; }

        /// <summary>
        /// Filled from the fetched secret bundle, not from the listing.
        /// </summary>
        public string Value { get; set; }
    }
}
