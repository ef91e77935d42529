namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum JobState
    {
        Created,
        Scheduled,
        Queued,
        Running,
        Success,
        Failed,
        Suspending,
        Suspended,
        Aborting,
        Aborted,
        Starting,
        InvalidGrant
    }
}
