using Microsoft.Azure.KeyVault;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault.Models;

namespace Brabefen.Cloud.Core.AzureKeyVault
{
	/// <summary>
	/// This functionality is based on the example provided by Microsoft:
	/// https://github.com/Azure-Samples/key-vault-dotnet-getting-started
	/// </summary>
	public class AzureKeySecret
	{
		/// <summary>
		/// Method for retrieving a secret from an Azure Key Vault
		/// </summary>
		/// <param name="vaultName">Name of the key vault</param>
		/// <param name="secretName">Name of the secret to be retrieved</param>
		/// <param name="clientId">Application ID for client that was created in Azure Active Directory</param>
		/// <param name="clientSecret">Client secret for application</param>
		public string GetSecret(string vaultName, string secretName, string clientId, string clientSecret, bool failIfSecretNotFound)
		{
			if (String.IsNullOrWhiteSpace(vaultName)) throw new ArgumentNullException(nameof(vaultName));
			if (String.IsNullOrWhiteSpace(secretName)) throw new ArgumentNullException(nameof(secretName));
			if (String.IsNullOrWhiteSpace(clientId)) throw new ArgumentNullException(nameof(clientId));
			if (String.IsNullOrWhiteSpace(clientSecret)) throw new ArgumentNullException(nameof(clientSecret));

			var azureKeyVaultUri = GetVaultUri(vaultName);

			// instance the credentials that will be used to authenticate agains the key vault
			_clientCredential = new ClientCredential(clientId, clientSecret);

			try
			{
				// retrieve the secret from the key vault
				var keyVaultClient = new KeyVaultClient(GetAccessToken);
				var secretIdentifier = azureKeyVaultUri + "/secrets/" + secretName;
				var secretBundle = keyVaultClient.GetSecretAsync(secretIdentifier).GetAwaiter().GetResult();
				return secretBundle.Value;
			}
			catch (KeyVaultErrorException keyVaultErrorException)
			{
				if (!failIfSecretNotFound && keyVaultErrorException.Body.Error.Code == "SecretNotFound")
				{
					return string.Empty;
				}

				throw;
			}
		}


		/// <summary>
		/// Method for retrieving a secret from an Azure Key Vault
		/// </summary>
		/// <param name="vaultName">Name of the key vault</param>
		/// <param name="secretName">Name of the secret to be retrieved</param>
		/// <param name="clientId">Application ID for client that was created in Azure Active Directory</param>
		/// <param name="clientSecret">Client secret for application</param>
		public string GetSecret(string vaultName, string secretName, string clientId, string clientSecret)
		{
			return GetSecret(vaultName, secretName, clientId, clientSecret, true);
		}

		/// <summary>
		/// Returns multiple secrets from the key vault.
		/// </summary>
		/// <param name="vaultName">Name of the key vault</param>
		/// <param name="clientId">Application ID for client that was created in Azure Active Directory</param>
		/// <param name="clientSecret">Client secret for application</param>
		/// <param name="selectedSecrets">Secrets names array.</param>
		/// <returns>Returns multiple secrets by array of names passed before.</returns>
		public List<Secret> GetSecrets(string vaultName, string clientId, string clientSecret, IEnumerable<string> selectedSecrets = null)
		{
		    var result = new List<Secret>();
			if (String.IsNullOrWhiteSpace(vaultName)) throw new ArgumentNullException(nameof(vaultName));
			if (String.IsNullOrWhiteSpace(clientId)) throw new ArgumentNullException(nameof(clientId));
			if (String.IsNullOrWhiteSpace(clientSecret)) throw new ArgumentNullException(nameof(clientSecret));

			var azureKeyVaultUri = GetVaultUri(vaultName);

			// instance the credentials that will be used to authenticate agains the key vault
			_clientCredential = new ClientCredential(clientId, clientSecret);


			// retrieve the secret from the key vault
			var keyVaultClient = new KeyVaultClient(GetAccessToken);

		    HashSet<string> secretsDict = null;
		    if (selectedSecrets != null)
		    {
		        secretsDict = new HashSet<string>(selectedSecrets);
		    }

            var secretsPage = keyVaultClient.GetSecretsAsync(azureKeyVaultUri).GetAwaiter().GetResult();

            if (secretsPage != null)
            {
                string secretsNextPageLink = null;

                do
		        {
                    foreach (var secretItem in secretsPage)
                    {
                        if (secretsDict == null || secretsDict.Contains(secretItem.Identifier.Name))
                        {
                            var secretBundle = keyVaultClient.GetSecretAsync(secretItem.Id).GetAwaiter().GetResult();
                            result.Add(new Secret()
                            {
                                Name = secretBundle.SecretIdentifier.Name,
                                Value = secretBundle.Value
                            });
                        }
                    }

                    secretsNextPageLink = secretsPage.NextPageLink;

                    if (secretsNextPageLink != null)
                    {
                        secretsPage = keyVaultClient.GetSecretsNextAsync(secretsNextPageLink).GetAwaiter().GetResult();
                    }
                }
                while (secretsNextPageLink != null);
            }

            return result;

		}

        /// <summary>
        /// The vault's address: appSetting KeyVaultUriFormat ({0} = vault name), by default https://{0}.vault.azure.net
        /// </summary>
        private static string GetVaultUri(string vaultName)
        {
            return string.Format(ConfigurationManager.AppSettings["KeyVaultUriFormat"] ?? "https://{0}.vault.azure.net", vaultName).TrimEnd('/');
        }

        /// <summary>
        /// Required by the KeyVaultClient instance
        /// </summary>
        private async Task<string> GetAccessToken(string authority, string resource, string scope)
		{
			var context = new AuthenticationContext(authority, TokenCache.DefaultShared);
			var result = await context.AcquireTokenAsync(resource, _clientCredential);
			return result.AccessToken;
		}

		private ClientCredential _clientCredential;
	}
}
