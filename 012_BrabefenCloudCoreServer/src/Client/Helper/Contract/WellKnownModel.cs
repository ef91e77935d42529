namespace Brabefen.Cloud.Core.Client.Helper.Contract
{
    public static class WellKnownModel
    {
        /// <summary>Why a job was suspended automatically.</summary>
        public static class SuspendTypes
        {
            public const string DailyLimitExceeded = "DailyLimitExceeded";
            public const string ServiceFailed = "ServiceFailed";
        }
    }
}
