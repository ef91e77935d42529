/*
 * Raised when a requested resource cannot be found. The empty, message and message-plus-inner
 * constructors all pass to PlatformException.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ResourceNotFoundException : PlatformException
    {
        public ResourceNotFoundException()
            : base()
        { }

        public ResourceNotFoundException(string message)
            : base(message)
        { }

        public ResourceNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
