// Stand-in for the EWS Managed API's ids and well-known folder names (Microsoft.Exchange.WebServices.Data).
namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { MsgFolderRoot, DeletedItems }

    public abstract class ServiceId
    {
        protected ServiceId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(uniqueId) { }
        /// <summary>A distinguished folder, sent by its lower-case name ("msgfolderroot").</summary>
        public FolderId(WellKnownFolderName folderName) : base(folderName.ToString().ToLowerInvariant()) { FolderName = folderName; }
        public WellKnownFolderName? FolderName { get; }
        public static implicit operator FolderId(string uniqueId) => new FolderId(uniqueId);
        public static implicit operator FolderId(WellKnownFolderName folderName) => new FolderId(folderName);
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId) { }
        public static implicit operator ItemId(string uniqueId) => new ItemId(uniqueId);
    }
}
