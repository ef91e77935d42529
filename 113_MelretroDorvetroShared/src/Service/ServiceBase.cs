/*
 * Base class for remotable services. Deriving from MarshalByRefObject lets Remoting pass instances
 * by reference. GetVersion reports the file version of the assembly containing this base class,
 * not that of the derived service's assembly.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Melretro.Dorvetro.Shared.Service
{
    /// <summary>
    /// Base class for DorveTro services 
    /// implements IServiceBase
    /// </summary>
    public abstract class ServiceBase : MarshalByRefObject, IServiceBase
    {
        #region IServiceBase Members
        /// <summary>
        /// Gets the version of this service instance
        /// </summary>
        /// <returns><see cref="Version"/> of this service instance</returns>
        public Version GetVersion()
        {
            var location = Assembly.GetExecutingAssembly().Location;
            var versionInfo = FileVersionInfo.GetVersionInfo(location);
            // Throws when the assembly carries no usable file version, because the parse needs at
            // least major.minor.
            return new Version(versionInfo.FileVersion);
        }
        #endregion
    }
}
