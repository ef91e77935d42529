namespace Brabefen.Cloud.Core.Server.Workflows.Services
{
    /// <summary>Settings the job services read.</summary>
    public static class ConfigurationKeys
    {
        /// <summary>Hours after which a job suspended for the daily limit resumes.</summary>
        public const string AutoResumeJobInHours = "AutoResumeJobInHours";
        /// <summary>Minutes after which a job suspended for a failed service resumes.</summary>
        public const string ServiceFailAutoResumeTimeInMinutes = "ServiceFailAutoResumeTimeInMinutes";
    }
}
