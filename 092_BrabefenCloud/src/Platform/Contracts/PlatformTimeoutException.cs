/*
 * Signals a request timeout. It derives directly from PlatformException rather than from the
 * cancellation branch, so cancellation handlers do not catch it.
 */
using System;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// Represents a request timeout.
    /// </summary>
    public class PlatformTimeoutException : PlatformException
    {
        public PlatformTimeoutException() { }
        public PlatformTimeoutException(string message) : base(message) { }
        public PlatformTimeoutException(string message, Exception innerException) : base(message, innerException) { }
    }
}
