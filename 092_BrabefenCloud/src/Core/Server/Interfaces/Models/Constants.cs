using Brabefen.Cloud.Platform;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    /// <summary>Platform property ids of the interface models.</summary>
    public static class Constants
    {
        public const string PROPERTY_NAME = WellKnownPlatformProperties.NAME;
        public const string PROPERTY_LOGIN = WellKnownPlatformProperties.LOGIN;
        public const string PROPERTY_EMAIL = WellKnownPlatformProperties.EMAIL;
    }
}
