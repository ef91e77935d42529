/*
 * Key names the telemetry client adds to every event's extended keys.
 */
namespace Brabefen.Cloud.Telemetry
{
    internal static class WellKnownExtendedKeys
    {
        public const string AppId = "AppId";
        public const string FarmId = "FarmId";
    }
}
