using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.AzureKeyVault;
using KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Xunit;

namespace Cloud.Tests
{
    public class KeyVaultTests
    {
        [Fact]
        public void AzureKeySecret_reads_one_secret_and_all_or_selected_secrets_from_the_vault()
        {
            var secrets = new Dictionary<string, string> { { "SqlPassword", "pw1" }, { "ApiKey", "k2" }, { "Other", "o3" } };
            using (new KeyVaultServer("http://127.0.0.1:48721/", secrets))
            {
                var vault = new AzureKeySecret();
                Assert.Equal("pw1", vault.GetSecret("vault1", "SqlPassword", "client", "secret"));
                Assert.Equal(string.Empty, vault.GetSecret("vault1", "Missing", "client", "secret", false));
                Assert.Throws<KeyVaultErrorException>(() => vault.GetSecret("vault1", "Missing", "client", "secret"));

                Assert.Equal(secrets.OrderBy(s => s.Key), vault.GetSecrets("vault1", "client", "secret").Select(s => new KeyValuePair<string, string>(s.Name, s.Value)));
                Assert.Equal(new[] { "ApiKey" }, vault.GetSecrets("vault1", "client", "secret", new[] { "ApiKey" }).Select(s => s.Name));
            }
        }
    }
}
