/*
 * Describes a subscription by its message type name, its name, its tenant and its filter
 * expression.
 */
namespace Brabefen.Cloud.Messaging
{
    public interface ISubscriptionDescriptor
    {
        string MessageTypeName { get; }

        string Name { get; set; }

        string Tenant { get; set; }

        string FilterExpression { get; set; }
    }
}
