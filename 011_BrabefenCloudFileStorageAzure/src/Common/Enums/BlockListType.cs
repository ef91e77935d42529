namespace Brabefen.Cloud.FileStorage.Azure.Common.Enums
{
    /// <summary>Where Put Block List looks a block id up (the element name in the block list).</summary>
    public enum BlockListType
    {
        Committed,
        Uncommitted,
        Latest
    }
}
