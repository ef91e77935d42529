/*
 * Raised when an operation is refused for lack of access. All three constructors pass straight
 * through to PlatformException.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class AccessDeniedException : PlatformException
    {
        public AccessDeniedException()
            : base()
        {
        }

        public AccessDeniedException(string message)
            : base(message)
        {
        }

        public AccessDeniedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
