/*
 * Failure of a called service, built from a message and, optionally, the exception that caused it.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ServiceFailedException : PlatformException
    {
        public ServiceFailedException(String message, Uri serviceUri)
            : base (message)
        { }

        public ServiceFailedException(String message, Uri serviceUri, Exception innerException)
            : base(message, innerException)
        { }
    }
}
