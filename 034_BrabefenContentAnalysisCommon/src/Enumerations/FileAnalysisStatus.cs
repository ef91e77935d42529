/*
 * File analysis statuses with six distinct values from 0 to 5, plus aliases that reuse those
 * numbers. Each member carries a Description label that groups it under IN QUEUE, PROCESSING or
 * COMPLETED.
 */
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
        /// <summary>
        /// The aliases share numbers with earlier members, so Queue equals Created and ToString on
        /// such a value can give either name.
        /// </summary>
        [Description("IN QUEUE")]
        Queue = Created,
        [Description("PROCESSING")]
        InProcess = Running,
        [Description("PROCESSING")]
        AnalysisInProgress = Running,
        [Description("COMPLETED")]
        Processed = Success,
        [Description("COMPLETED")]
        AnalysisDone = Success,
        [Description("COMPLETED")]
        Error = Failed
    }
}
