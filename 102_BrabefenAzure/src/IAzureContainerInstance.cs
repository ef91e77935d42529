/*
 * Groups a manifest container, a blob container and a reporting queue, each fetched as a
 * SasResource and deleted by its own method, plus an encryption key.
 */
namespace Brabefen.Azure
{
    public interface IAzureContainerInstance
    {
        byte[] EncryptionKey { get; }

        SasResource GetManifestContainer();

        SasResource GetBlobContainer();

        SasResource GetReportingQueue();

        DeleteContainerReponse DeleteManifestContainer();

        DeleteContainerReponse DeleteBlobContainer();

        DeleteQueueReponse DeleteReportingQueue();
    }
}
