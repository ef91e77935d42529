/*
 * Lists blob, container and queue operations, numbered from UploadBlob at 0 upward by one, so
 * DeleteQueue is 8.
 */
namespace Brabefen.Azure
{
    public enum ExecutionMethod
    {
        UploadBlob = 0,
        DownloadBlob,
        CreateContainer,
        CreateContainerSas,
        ListContainer,
        DeleteContainer,
        CreateQueue,
        CreateQueueSas,
        DeleteQueue,
        GetQueueMessage,
        GetQueueMessages
    }
}
