/*
 * Builds a Service Bus topic path from a type's simple name, not its namespace.
 */
using System;

namespace Brabefen.Cloud.Messaging.AzureServiceBus
{
    public static class TypeExtensions
    {
        public static string ToTopicPath(this Type t)
        {
            return t.Name.SafeForServiceBus();
        }
    }
}
