// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A content database; its schema version must match the farm's build.</summary>
    public class SPContentDatabase
    {
        public SPContentDatabase(string name) { Name = name; }

        public string Name { get; private set; }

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
