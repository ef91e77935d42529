/*
 * A dependency on a named component, with the server name given directly rather than parsed from a
 * logical path.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class VssNonWriterComponentDependency : VssComponentDependency
    {
        public VssNonWriterComponentDependency(string serverName, string name) : base(name)
        {
            ServerName = serverName;
        }
    }
}
