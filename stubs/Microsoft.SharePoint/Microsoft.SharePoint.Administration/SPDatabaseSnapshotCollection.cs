// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The snapshots of one database. Only some servers (SQL Server Enterprise) support them: set IsSnapshotSupported.</summary>
    public class SPDatabaseSnapshotCollection : Collection<SPDatabaseSnapshot>
    {
        private readonly SPDatabase m_database;

        internal SPDatabaseSnapshotCollection(SPDatabase database) { m_database = database; }

        public bool IsSnapshotSupported { get; set; }

        /// <summary>Takes a new snapshot of the database.</summary>
        public SPDatabaseSnapshot CreateSnapshot()
        {
            if (!IsSnapshotSupported) throw new SPException("The database server of " + m_database.Name + " does not support snapshots.");
            var snapshot = new SPDatabaseSnapshot(m_database, this, m_database.Name + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Count);
            Add(snapshot);
            return snapshot;
        }
    }
}
