/*
 * Raised for an unacceptable resource name. It derives straight from PlatformException and can
 * wrap an inner exception.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class InvalidResourceNameException : PlatformException
    {
        public InvalidResourceNameException()
            : base()
        {

        }
        public InvalidResourceNameException(string message)
            : base(message)
        {
        }

        public InvalidResourceNameException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
