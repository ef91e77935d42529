/*
 * Conflict that names the platform involved through PlatformName.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ConnectionConflict : CloudConfictException
    {
        public string PlatformName { get; set; }
    }
}
