/*
 * Narrower not-provisioned error; catching PlatformNotProvisionedException or
 * CloudConfictException also catches it.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class OneDriveNotProvisionedException : PlatformNotProvisionedException
    {
        public OneDriveNotProvisionedException(String message) : base(message) { }
    }
}
