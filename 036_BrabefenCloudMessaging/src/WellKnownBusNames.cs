/*
 * Shared constant bus names, so code can refer to them by name.
 */
namespace Brabefen.Cloud.Messaging
{
    public static class WellKnownBusNames
    {
        public const string BrabefenCloudServices = "mcs";
    }
}
