// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Data.SqlClient;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A content database; its schema version must match the farm's build.</summary>
    public class SPContentDatabase : SPDatabase
    {
        public SPContentDatabase(string name)
        {
            Name = name;
            TypeName = "Content Database";
            Snapshots = new SPDatabaseSnapshotCollection(this);
        }

        // Added for the content-database restore (074).
        /// <summary>The web application the database is attached to (set when it is added to its ContentDatabases).</summary>
        public SPWebApplication WebApplication { get; internal set; }

        /// <summary>Site collections created through this database are stored in it.</summary>
        public SPSiteCollection Sites { get { return new SPSiteCollection(WebApplication, this); } }

        // Added for the content backup provider.
        public SPDatabaseSnapshotCollection Snapshots { get; private set; }

        /// <summary>False for a database opened from a snapshot.</summary>
        public bool IsAttachedToFarm { get; private set; } = true;

        /// <summary>For a database opened from a snapshot, the database the snapshot was taken of, whose site collections it shows.</summary>
        internal SPContentDatabase SitesSource { get; private set; }

        /// <summary>
        /// Opens the snapshot with this connection string as an unattached database. A snapshot of this in-memory farm
        /// keeps no copy: its site collections are those of the database it was taken of.
        /// </summary>
        public static SPContentDatabase CreateUnattachedContentDatabase(SqlConnectionStringBuilder connectionString)
        {
            SPDatabaseSnapshot snapshot = SPDatabaseSnapshot.Find(connectionString.ConnectionString);
            if (snapshot == null) throw new SPException("The database " + connectionString.InitialCatalog + " does not exist.");
            return new SPContentDatabase(snapshot.Name) { IsAttachedToFarm = false, SitesSource = (SPContentDatabase)snapshot.ParentDatabase, Server = snapshot.ParentDatabase.Server };
        }

        /// <summary>Schema version of the database; null means it was created by this farm.</summary>
        public Version SchemaVersion { get; set; }

        private void ValidateDatabaseSchemaCompatibility()
        {
            var farm = SPFarm.Local;
            if (SchemaVersion != null && farm != null && SchemaVersion.Major != farm.BuildVersion.Major)
            {
                throw new InvalidOperationException(string.Format("The schema version {0} of database {1} is not compatible with the farm build {2}.",
                    SchemaVersion, Name, farm.BuildVersion));
            }
        }
    }
}
