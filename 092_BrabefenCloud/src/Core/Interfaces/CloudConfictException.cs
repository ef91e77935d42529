/*
 * Abstract base of the conflict exceptions. Only subclasses are thrown, with or without a message.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public abstract class CloudConfictException : PlatformException
    {
        public CloudConfictException() : base() { }
        public CloudConfictException(string message) : base(message) { }
    }
}
