using System;

namespace Brabefen.Cloud.Core.Server.Constants
{
    public static class QueueStorage
    {
        /// <summary>Reads of one message before it counts as poison.</summary>
        public const int MaxQueueReadAttempts = 5;
        public static readonly TimeSpan SafeQueueVisibilityTimeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>Names of the retry policies the core asks its factory for.</summary>
    public static class WellKnownPolicies
    {
        public const string EntityStorage = "EntityStorage";
    }

    public static class Justifications
    {
        public const string DynamicDotNetMemberCallOnDataObject = "Called through dynamic dispatch on data objects.";
    }
}
