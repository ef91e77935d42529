using System;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// Thrown when a platform operation has been canceled or is forced to terminate by a nested operation.
    /// </summary>
    public class PlatformOperationCanceledException : PlatformException
    {
        public PlatformOperationCanceledException() { }
        public PlatformOperationCanceledException(string message) : base(message) { }
        public PlatformOperationCanceledException(string message, Exception innerException) : base(message, innerException) { }
    }
}
