namespace Brabefen.Cloud.FileStorage.Azure.Enums
{
    /// <summary>The x-ms-blob-type of a blob written with Put Blob.</summary>
    public enum BlobType
    {
        BlockBlob
    }
}
