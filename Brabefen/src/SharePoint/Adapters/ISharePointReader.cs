namespace Brabefen.SharePoint.Adapters
{
    /// <summary>Read side of a SharePoint adapter; every call returns the object's XML.</summary>
    public interface ISharePointReader
    {
        string GetSharePointVersion();
        string GetWeb(bool bFetchFullXml);
        string GetSubWebs();
        string GetLists();
        string GetList(string sListID);
        string GetFields(string sListID, bool bGetAllAvailableFields);
        string GetListItems(string sListID, string sIDs, string sFields, string sParentFolder, bool bRecursive, ListItemQueryType itemTypes, string sListSettings, GetListItemOptions getOptions);
        string GetSiteUsers();
        byte[] GetDocument(string docId, string fileDirRef, string fileLeafRef, int level);
    }

    /// <summary>Write side of a SharePoint adapter; every call returns the written object's XML.</summary>
    public interface ISharePointWriter
    {
        string AddListItem(string sListID, string sParentFolder, string sListItemXML);
        string UpdateListItem(string sListID, string sParentFolder, int iItemID, string sListItemXML);
        string AddDocument(string sListID, string sParentFolder, string sListItemXML, byte[] content, AddDocumentOptions options);
    }

    /// <summary>An adapter to a SQL server that holds SharePoint databases.</summary>
    public interface IDBReader
    {
        void CheckConnection(bool bCheckForSharePointDatabase);

        /// <summary>The server's databases as Databases/Database elements, one per database.</summary>
        string GetSQLDatabaseList();
    }

    /// <summary>Direct writes to a SharePoint content database.</summary>
    public interface IDBWriter
    {
        int UpdateAvailableItemID(string sListGUID, int iNewAvailableID);
    }
}
