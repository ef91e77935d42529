namespace Brabefen.Cloud.Core.Server.Constants
{
    /// <summary>The states a job goes through, as stored in its Status.</summary>
    public static class WellKnownJobStates
    {
        public const string Scheduled = "Scheduled";
        public const string Queued = "Queued";
        public const string Running = "Running";
        public const string Suspending = "Suspending";
        public const string Suspended = "Suspended";
        public const string Aborting = "Aborting";
        public const string Aborted = "Aborted";
        public const string Completed = "Completed";
        public const string Error = "Error";
        public const string Stalled = "Stalled";

        /// <summary>True for a state a job never leaves.</summary>
        public static bool IsFinal(string status)
        {
            return status == Completed || status == Aborted || status == Error;
        }

        /// <summary>True for a state in which a worker must keep the job's heartbeat fresh.</summary>
        public static bool ShouldHaveHeartbeat(string status)
        {
            return status == Running || status == Suspending || status == Aborting;
        }
    }

    /// <summary>Names of the JobMessage properties the job manager updates one by one.</summary>
    public static class JobMessageProps
    {
        public const string Status = "Status";
        public const string Verb = "Verb";
        public const string AutoResume = "AutoResume";
        public const string SuspendType = "SuspendType";
    }
}
