namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>What a listed blob entry is: a blob, or a prefix ending at the delimiter.</summary>
    public enum EntryType
    {
        File,
        Folder
    }
}
