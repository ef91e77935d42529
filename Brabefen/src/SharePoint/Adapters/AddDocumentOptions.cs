namespace Brabefen.SharePoint.Adapters
{
    public class AddDocumentOptions
    {
        /// <summary>Replace an existing file of that name instead of adding a version.</summary>
        public bool Overwrite { get; set; }

        /// <summary>Store the content through the StoragePoint add-on instead of the content database.</summary>
        public bool SideLoadDocumentsToStoragePoint { get; set; }
    }

    public enum AddDocumentMode
    {
        Comprehensive,
        Optimal
    }
}
