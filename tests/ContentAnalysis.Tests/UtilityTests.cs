using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class UtilityTests
    {
        public UtilityTests() { Settings.Load(); }

        [Fact]
        public void LoggerWritesToARollingFileWhenTheAppenderIsFileSystem()
        {
            var message = "logged " + Guid.NewGuid();
            Assert.True(Logger.Instance.Info(message));
            var logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Assert.Contains(Directory.GetFiles(logs, "*.log"), f => File.ReadAllText(f).Contains(message));
        }

        [Fact]
        public void SettingsModeAndConversions()
        {
            Assert.True(SettingHelper.IsOnPremMode());
            Assert.False(SettingHelper.IsCloudMode());
            Assert.Equal(0, DBNull.Value.ConvertToInt32());
            Assert.Null(DBNull.Value.ConvertToNullableInt32());
            Assert.Equal(42, "42".ConvertToInt32());
            Assert.True("True".ConvertToBoolean());
            Assert.False("yes".ConvertToBoolean());
            Assert.Equal(Guid.Empty, "not a guid".ConvertToGuid());
        }

        [Fact]
        public void PrivateProfilesShowOnlyToTheirOwnerWithASuffix()
        {
            var profiles = new List<ProfileInfo>
            {
                new ProfileInfo { Title = "Mine", CreatedBy = "ann", Visibility = (int)ProfileVisibility.OwnerOnly },
                new ProfileInfo { Title = "Theirs", CreatedBy = "bob", Visibility = (int)ProfileVisibility.OwnerOnly },
                new ProfileInfo { Title = "Shared", CreatedBy = "bob", Visibility = (int)ProfileVisibility.AllUsers },
            };
            var visible = ProfileHelper.ApplyProfileSuffix(ProfileHelper.FilterProfileData(profiles, "ann"));
            Assert.Equal(new[] { "Mine (Private)", "Shared" }, visible.Select(p => p.Title));
            Assert.Equal("Mine", ProfileHelper.TruncatePrivateKeyWord("Mine (Private)", (int)ProfileVisibility.OwnerOnly));
        }

        [Fact]
        public void CustomFieldsRoundTripAndMissingKeysThrow()
        {
            var text = CustomFieldsHelper.AssignCustomFieldsValue(new Dictionary<string, string> { { "JobQueueID", "7" }, { "ModelID", "3" } });
            Assert.Equal("JobQueueID:=7::ModelID:=3", text);
            Assert.Equal("3", CustomFieldsHelper.RetriveCustomFields(text, "ModelID")["ModelID"]);
            Assert.Throws<Exception>(() => CustomFieldsHelper.RetriveCustomFields(text, "Other"));
        }
    }
}
