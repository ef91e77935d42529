using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Telemetry
{
    /// <summary>Sends usage events of catalogued metrics; extended info fills the metric's message template.</summary>
    public interface ITelemetryServiceClient
    {
        Task SendEventAsync(Guid metricId, IDictionary<string, string> extendedInfo = null);
        void SendEvent(Guid metricId);
        void SendEvent(Guid metricId, IDictionary<string, string> extendedInfo);
    }
}
