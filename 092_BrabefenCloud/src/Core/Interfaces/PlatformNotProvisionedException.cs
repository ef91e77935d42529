/*
 * Conflict raised with a message, and the base of platform-specific not-provisioned errors.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class PlatformNotProvisionedException : CloudConfictException
    {
        public PlatformNotProvisionedException(String message) : base(message) { }
    }
}
