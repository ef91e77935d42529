/*
 * The subscription's message type name comes from T, and its name is stored in lower case.
 */
using Brabefen.Cloud.Messaging;
using System;

namespace Brabefen.Cloud.Messaging
{
    public class SubscriptionDescriptor<T> : ISubscriptionDescriptor
    {
        private string _name;

        /// <summary>
        /// For T = OrderCreated this yields "ordercreated"; generic types keep their arity suffix,
        /// such as "list`1".
        /// </summary>
        public string MessageTypeName => typeof(T).Name.ToLowerInvariant();

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Assigning "Orders" stores "orders"; null stays null.
                _name = value?.ToLowerInvariant();
            }
        }

        public string Tenant { get; set; }

        public string FilterExpression { get; set; }
    }
}
