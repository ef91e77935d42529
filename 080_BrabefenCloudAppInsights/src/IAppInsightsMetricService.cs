/*
 * Records named metric values one at a time and must be disposed.
 */
using System;

namespace Brabefen.Cloud.AppInsights
{
    public interface IAppInsightsMetricService : IDisposable
    {
        void TrackMetric(string name, double value);
    }
}
