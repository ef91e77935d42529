namespace Brabefen.SharePoint.Adapters
{
    /// <summary>Read side of an adapter that reaches the managed metadata (term store) service; answers are XML.</summary>
    public interface ITaxonomyReader
    {
        /// <summary>TermStores/TermStore (Id, Name) with their Group (Id, Name) and TermSet (Id, Name) elements.</summary>
        string GetTermStores();

        /// <summary>Terms/Term (Id, Name, ParentId for a term below another) of one term set.</summary>
        string GetTerms(string sTermStoreId, string sTermSetId);
    }

    /// <summary>Read side of an adapter that reaches the Business Connectivity Services; answers are XML.</summary>
    public interface IBcsReader
    {
        /// <summary>ExternalContentTypes/ExternalContentType (Namespace, Name, DisplayName) with a Field (Name) element per field.</summary>
        string GetExternalContentTypes();

        /// <summary>ExternalItems/ExternalItem (BdcIdentity, Identity) with Field (Name, Value) elements, as the finder (null: the default one) returns them.</summary>
        string GetExternalItems(string sNamespace, string sName, string sFinderOperation);
    }
}
