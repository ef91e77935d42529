using System.Threading.Tasks;

namespace Brabefen.Cloud.Messaging
{
    public interface IPublishMessages
    {
        /// <summary>
        /// Asynchronous Task Subroutine
        /// </summary>
        /// <typeparam name="T">The message type to publish</typeparam>
        /// <param name="payload">The payload of the message to publish</param>
        Task PublishMessageAsync<T>(T payload);
    }
}
