// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A content database; its schema version must match the farm's build.</summary>
    public class SPContentDatabase
    {
        public SPContentDatabase(string name) { Name = name; }

        public string Name { get; private set; }

        // Added for the content-database restore (074).
        /// <summary>The web application the database is attached to (set when it is added to its ContentDatabases).</summary>
        public SPWebApplication WebApplication { get; internal set; }

        /// <summary>Site collections created through this database are stored in it.</summary>
        public SPSiteCollection Sites { get { return new SPSiteCollection(WebApplication, this); } }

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
