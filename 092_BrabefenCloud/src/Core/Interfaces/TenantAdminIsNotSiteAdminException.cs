/*
 * Conflict that requires a message and can carry optional free-text Detail.
 */
using System;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class TenantAdminIsNotSiteAdminException : CloudConfictException
    {
        public String Detail { get; set; }

        public TenantAdminIsNotSiteAdminException(String message) : base(message) { }
    }
}
