/*
 * Holds an immutable record of a server name, component name and logical path. All three are set
 * once by the constructor and exposed only through read-only properties, and the class is marked
 * serializable.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;

    [Serializable]
    public sealed class ThridPartyDBInfo
    {
        #region Constructors

        /// <summary>
        /// Arguments are stored as given, with no null or empty checks.
        /// </summary>
        public ThridPartyDBInfo(string serverName, string componentName, string logicalPath)
        {
            _ServerName = serverName;
            _ComponentName = componentName;
            _LogicalPath = logicalPath;
        }

        #endregion

        #region Public Properties

        public string ServerName
        {
            get
            {
                return _ServerName;
            }
        }

        public string ComponentName
        {
            get
            {
                return _ComponentName;
            }
        }

        public string LogicalPath
        {
            get
            {
                return _LogicalPath;
            }
        }

        #endregion

        #region Private Fields

        private readonly string _ServerName;
        private readonly string _ComponentName;
        private readonly string _LogicalPath;

        #endregion
    }
}
