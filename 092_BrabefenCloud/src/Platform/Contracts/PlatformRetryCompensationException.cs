/*
 * Platform exception with no extra data. Its type alone lets callers catch this failure apart from
 * other PlatformException cases.
 */
using System;

namespace Brabefen.Cloud.Platform.Contracts
{
    public class PlatformRetryCompensationException : PlatformException
    {
        public PlatformRetryCompensationException() { }
        public PlatformRetryCompensationException(string message) : base(message) { }
        public PlatformRetryCompensationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
