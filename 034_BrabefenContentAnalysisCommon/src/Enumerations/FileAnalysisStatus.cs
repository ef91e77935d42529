using System.ComponentModel;

namespace Brabefen.ContentAnalysis.Common.Enumerations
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
        [Description("COMPLETED")]
        PartiallyProcessed = 5,
        Queue = Created,
        InProcess = Running,
        AnalysisInProgress = Running,
        Processed = Success,
        AnalysisDone = Success,
        Error = Failed
    }
}
