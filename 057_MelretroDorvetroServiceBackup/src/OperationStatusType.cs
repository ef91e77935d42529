namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Which status a protection provider's CreateStatus builds for an operation.
    /// </summary>
    public enum OperationStatusType
    {
        Start,
        Progress,
        End,
        /// <summary>The operations a VSS operation submitted to other backup services.</summary>
        SubmitOperations,

        PROGRESS = Progress
    }
}
