/*
 * Five distinct status values carry display text through Description; Queued and Running both show
 * PROCESSING, and Success and Failed both show COMPLETED.
 */
using System.ComponentModel;

namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum FileAnalysisStatus
    {
        [Description("IN QUEUE")]
        Created = 0,
        [Description("PROCESSING")]
        Queued = 1,
        [Description("PROCESSING")]
        Running = 2,
        [Description("COMPLETED")]
        Success = 3,
        [Description("COMPLETED")]
        Failed = 4,
        /// <summary>
        /// These are aliases only; each reuses a value above and adds no new status.
        /// </summary>
        Invalid = Failed,
        UploadInProgress = Created,
        UploadCompletedAndAnalysisPending = Queued,
        AnalysisInitiated = Running,
        AnalysisCompleted = Success
    }
}
