using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Platform.Box.Contracts
{
    public interface IBoxUserEvents
    {
        /// <summary>
        /// Obtain events for the admin's enterprise based on the event types they are subscribed to.
        /// </summary>
        /// <param name="streamPosition">The position in the event stream to retrieve the event. Use "now" for current time.</param>
        /// <param name="cToken">Token for cancellation function</param>
        Task<StreamResult> GetUserEventsAsync(string streamPosition, CancellationToken cToken, int limit = -1);
    }
}
