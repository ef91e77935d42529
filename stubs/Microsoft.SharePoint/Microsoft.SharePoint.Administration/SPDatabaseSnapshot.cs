// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A snapshot of a database, reached by its connection string until it is deleted.</summary>
    public class SPDatabaseSnapshot
    {
        private static readonly List<SPDatabaseSnapshot> Existing = new List<SPDatabaseSnapshot>();
        private readonly SPDatabaseSnapshotCollection m_collection;

        internal SPDatabaseSnapshot(SPDatabase parentDatabase, SPDatabaseSnapshotCollection collection, string name)
        {
            ParentDatabase = parentDatabase;
            m_collection = collection;
            Name = name;
            lock (Existing) Existing.Add(this);
        }

        public string Name { get; private set; }
        public SPDatabase ParentDatabase { get; private set; }

        public SqlConnectionStringBuilder ConnectionString
        {
            get { return new SqlConnectionStringBuilder(ParentDatabase.DatabaseConnectionString) { InitialCatalog = Name }; }
        }

        /// <summary>Drops the snapshot.</summary>
        public void Delete()
        {
            m_collection.Remove(this);
            lock (Existing) Existing.Remove(this);
        }

        internal static SPDatabaseSnapshot Find(string connectionString)
        {
            lock (Existing) return Existing.FirstOrDefault(s => s.ConnectionString.ConnectionString == connectionString);
        }
    }
}
