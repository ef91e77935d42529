/*
 * Handlers process payloads. Scopes are disposable and create handlers, and scope providers build
 * a scope from a given message.
 */
using System.Threading.Tasks;

namespace Brabefen.Cloud.Messaging
{
    /// <summary>
    /// T is contravariant, so a handler for a base type can be used where a handler for a derived
    /// type is expected.
    /// </summary>
    public interface IAsyncMessageHandler<in T>
    {
        Task HandleAsync(T payload);
    }

    public interface IMessageHandlingScope<T> : System.IDisposable
    {
        IAsyncMessageHandler<T> CreateHandler();
    }

    public interface IMessageHandlingScopeProvider<T>
    {
        Task<IMessageHandlingScope<T>> CreateScopeAsync(T message);
    }
}
