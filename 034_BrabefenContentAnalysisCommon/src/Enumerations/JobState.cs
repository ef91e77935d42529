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
        InvalidGrant,
        // the states a suspend/resume request asks for (026 TenantJobs PostSuspendResume): the support service suspends a
        // job found Suspending and picks a resumed one up from the queue
        Suspend = Suspending,
        Resume = Queued
    }
}
