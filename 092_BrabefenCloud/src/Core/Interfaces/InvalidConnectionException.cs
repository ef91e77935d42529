/*
 * Derives from the conflict base, so handlers that catch CloudConfictException also catch it.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class InvalidConnectionException : CloudConfictException
    {
        public InvalidConnectionException() : base() { }
        public InvalidConnectionException(String message) : base(message) { }
    }
}
