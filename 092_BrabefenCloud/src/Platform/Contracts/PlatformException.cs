/*
 * Base exception for platform failures. Each exception type in these contracts derives from it, so
 * one catch of this type covers them all.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Platform.Contracts
{
    public class PlatformException : ApplicationException
    {
        public PlatformException() { }
        public PlatformException(string message) : base(message) { }
        public PlatformException(string message, Exception innerException) : base(message, innerException) { }
    }
}
