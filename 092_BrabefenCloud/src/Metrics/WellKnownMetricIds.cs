using System;

namespace Brabefen.Cloud.Metrics
{
    /// <summary>The ids of the metrics the platform connectors send through PlatformHelper.LogMetricsDetailsAsync.</summary>
    public static class WellKnownMetricIds
    {
        public static readonly Guid BytesWritten = new Guid("5d1f4e2a-8b0c-4c55-9a51-0b7f2f6c1a01");
        public static readonly Guid FilesWritten = new Guid("5d1f4e2a-8b0c-4c55-9a51-0b7f2f6c1a02");
    }
}
