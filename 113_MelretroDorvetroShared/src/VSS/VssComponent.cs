/*
 * Common state for every shadow-copy component: name, description, selection flags, file list,
 * server, size, display name, category, server status, schedule status and the last full backup.
 * Name, description and the two selectable flags are fixed at construction. The rest is set later
 * by callers and read by VssFarmComponentHelper and VssComponentComparer, which treats Name plus
 * ServerName as a component's identity.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public abstract class VssComponent
    {
        private readonly IList<FileDescription> files = new List<FileDescription>();
        private string serverName;
        private readonly string name;
        private readonly string description;
        private readonly bool selectableForBackup;
        private readonly bool selectableForRestore;
        private bool selected;
        /// <summary>
        /// The display-name helpers add a size suffix only when this is above 0.
        /// </summary>
        private long totalFileUncompressedBytes;
        private string displayName;
        /// <summary>
        /// The category helpers fall back to Description and writer id rules only when this is
        /// Unknown.
        /// </summary>
        private VssComponentCategory category;
        private ServerStatus serverStatus;

        private FullBackupSet _lastfullBackupConfig;
        public FullBackupSet LastFullBackupConfig
        {
            get { return _lastfullBackupConfig; }
            set { _lastfullBackupConfig = value; }
        }

        #region Properties

        public string Name
        {
            get { return name; }
        }

        public string Description
        {
            get { return description; }
        }

        public bool SelectableForBackup
        {
            get { return selectableForBackup; }
        }

        public bool SelectableForRestore
        {
            get { return selectableForRestore; }
        }

        public IList<FileDescription> Files
        {
            get { return files; }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public string ServerName
        {
            get { return serverName; }
            // Server names are stored upper-case, so VssComponentComparer matches components
            // whatever case their server name was set in.
            set { serverName = value.ToUpper(); }
        }

        public long TotalFileUncompressedBytes
        {
            get { return totalFileUncompressedBytes; }
            set { totalFileUncompressedBytes = value; }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public VssComponentCategory Category
        {
            get { return category; }
            set { category = value; }
        }

        public ServerStatus ServerStatus
        {
            get { return serverStatus; }
            set { serverStatus = value; }
        }

        public ScheduleComponentStatus ScheduleStatus { get; set; }

        #endregion

        #region Constructors

        protected VssComponent(string name, string description, bool selectableForBackup, bool selectableForRestore)
        {
            this.name = name;
            // A null or empty description falls back to the name, so Description is non-null
            // whenever name is non-null.
            if (String.IsNullOrEmpty(description))
            {
                this.description = name;
            }
            else
            {
                this.description = description;
            }
            this.selectableForBackup = selectableForBackup;
            this.selectableForRestore = selectableForRestore;
            // Defaults to this machine's upper-cased name until a caller or subclass sets another
            // server.
            this.serverName = Environment.MachineName.ToUpper();
            // New components start with the Unchanged schedule status.
            this.ScheduleStatus = ScheduleComponentStatus.Unchanged;
        }

        #endregion
    }
}
