namespace Brabefen.Actions
{
    /// <summary>State of one logged operation of an action.</summary>
    public enum ActionOperationStatus
    {
        ActionIDLE,
        ActionRunning,
        Started,
        Running,
        Completed,
        CompletedWithWarnings,
        CompletedWithErrors,
        Warning,
        Failed,
        Failure,
        Success,
        Skipped,
        Missing,
        TargetMissing,
        NoLicense,
        Aborted,
        Cancelled
    }
}

namespace Brabefen.Actions
{
    /// <summary>State of a running action or job runner.</summary>
    public enum ActionStatus
    {
        IDLE,
        StartingUp,
        Running,
        Paused,
        Cancelling,
        Completed,
        ShuttingDown,
        ShutDown
    }
}
