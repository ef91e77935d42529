using Brabefen.Cloud.Core.Server.Interfaces;
namespace Brabefen.Cloud.Telemetry
{
    /// <summary>
    /// Represents an object that can create <see cref="ITelemetryServiceClient"/>
    /// </summary>
    public interface IPreEmptiveTelemetryServiceClientFactory
    {
        /// <summary>
        /// Creates a new instance of <see cref="ITelemetryServiceClient"/> for the given options.
        /// </summary>
        /// <param name="options">Options that specify how the client will start and connect to PreEmptive.</param>
        /// <param name="logger">An optional logger that will be primarily used on the client.</param>
        ITelemetryServiceClient CreateClient(PreEmptiveClientOptions options, ITraceEventProvider logger = null);
    }
}
