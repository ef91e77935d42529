/*
 * Manages subscriptions for message type T, keyed either by a descriptor or by a subscription
 * name. Messages reach subscribers through a direct handler or a scope provider. Subscriptions can
 * be listed for one message type or for all types.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Messaging
{
    public interface IConsumeMessages
    {
        Task SubscribeAsync<T>(ISubscriptionDescriptor descriptor, IAsyncMessageHandler<T> asyncHandler);
        /// <summary>
        /// The scope provider builds a scope from a given message, and that scope creates the
        /// handler, instead of one handler instance being passed in.
        /// </summary>
        Task SubscribeAsync<T>(ISubscriptionDescriptor descriptor, IMessageHandlingScopeProvider<T> scopeProvider);

        Task UnsubscribeAsync<T>(ISubscriptionDescriptor descriptor);
        Task UnsubscribeAsync<T>(string subscriptionName);

        Task<bool> HasSubscriptionAsync<T>(string subscriptionName);
        Task<bool> HasSubscriptionAsync<T>(ISubscriptionDescriptor descriptor);

        Task<IEnumerable<ISubscriptionDescriptor>> EnumerateSubscriptionsAsync<T>();
        Task<IEnumerable<ISubscriptionDescriptor>> EnumerateSubscriptionsAsync();
    }
}
