// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.BusinessData.SharedService
{
    /// <summary>The Business Data Connectivity service of the farm, with one catalog.</summary>
    public class BdcService : SPService
    {
        public DatabaseBackedMetadataCatalog Catalog { get; } = new DatabaseBackedMetadataCatalog();

        public DatabaseBackedMetadataCatalog GetDatabaseBackedMetadataCatalog(SPServiceContext serviceContext)
        {
            if (serviceContext == null) throw new ArgumentNullException("serviceContext");
            return Catalog;
        }
    }
}
