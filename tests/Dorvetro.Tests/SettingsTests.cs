using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.SQL;
using Xunit;

namespace Dorvetro.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SqlCredentialsTravelEncryptedAndDecryptBack()
        {
            string encrypted = new SqlCredentials("127.0.0.1", "backup", "s3cret!").EncryptedSqlConnection;

            Assert.DoesNotContain("s3cret!", encrypted);
            var builder = new SqlConnectionStringBuilder(EncryptionHelper.QuickDecrypt(encrypted));
            Assert.Equal("127.0.0.1", builder.DataSource);
            Assert.Equal("backup", builder.UserID);
            Assert.Equal("s3cret!", builder.Password);
            Assert.Null(EncryptionHelper.QuickDecrypt(null));
        }

        [Fact]
        public void ManagementServiceConfigSavesAndLoadsItsSettings()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"debug\" value=\"False\" /></appSettings></configuration>");
            var map = new ExeConfigurationFileMap { ExeConfigFilename = file };

            var saved = new ManagementServiceConfig { Debug = true, ManagementServiceTcpPort = 9100, BackupServiceTcpPort = 9101, SqlQueryTimeout = 45, HeartbeatIntervalInSeconds = 90 };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            saved.WriteValues(config);
            config.Save();

            var loaded = new ManagementServiceConfig();
            loaded.ReadValues(ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));
            Assert.True(loaded.Debug);
            Assert.Equal(new[] { 9100, 9101, 45, 90 }, new[] { loaded.ManagementServiceTcpPort, loaded.BackupServiceTcpPort, loaded.SqlQueryTimeout, loaded.HeartbeatIntervalInSeconds });
        }

        [Fact]
        public void AlertTriggerRoundTripsThroughItsStoredBytes()
        {
            byte[] stored = new DiskSpaceWarningAlertTrigger(7).GetSerializedTriggerData();

            Assert.Equal(7, new DiskSpaceWarningAlertTrigger(stored).GigsLeftBeforeWarning);
        }
    }
}
