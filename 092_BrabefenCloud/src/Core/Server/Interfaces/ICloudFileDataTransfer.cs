using System.IO;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// Describes the direction of a file transfer.
    /// </summary>
    public enum TransferDirection
    {
        /// <summary>
        /// Represents a file upload to the cloud from the local  file system.
        /// </summary>
        Upload,

        /// <summary>
        /// Represents a file download from the cloud to the local  file system.
        /// </summary>
        Download
    }

    /// <summary>
    /// Method signature for a file operation progress notifier callback.
    /// </summary>
    /// <param name="sender">The data transfer object this event relates to.</param>
    /// <param name="e">The event arguments.</param>
    public delegate void FileOperationProgressChanged(object sender, FileDataTransferEventArgs e);

    /// <summary>
    /// Describes a generic facility for file data transfer to and from a cloud platform.
    /// </summary>
    public interface ICloudFileDataTransfer
    {
        /// <summary>
        /// Transfers a file using the service and connection settings.
        /// </summary>
        /// <param name="targetDataStream">The stream that the file will be read from during an upload to the cloud, or written to during a download from the cloud.</param>
        /// <param name="direction">A <see cref="TransferDirection" /> value that indicates whether an uploaded or downloaded upload from or to the cloud is to be performed.</param>
        void Transfer(
            Stream targetDataStream,
            TransferDirection direction);

        /// <summary>
        /// Transfers content to or from a cloud platform asynchronously and provides synchronous progress notification callbacks.
        /// </summary>
        /// <param name="targetDataStream">The stream that the file will be read from during an upload to the cloud, or written to during a download from the cloud.</param>
        /// <param name="direction">A <see cref="TransferDirection" /> value that indicates whether an uploaded or downloaded upload from or to the cloud is to be performed.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file transfer operation. </param>
        /// <param name="progressContext">A user-defined object that is passed back when the callback occurs.</param>
        void Transfer(
            Stream targetDataStream,
            TransferDirection direction,
            FileOperationProgressChanged progressCallback,
            object progressContext);


        /// <summary>
        /// Transfers content to or from a cloud platform and provides an asynchronous progress callback notification.
        /// </summary>
        /// <param name="targetDataStream">The stream that the file will be read from during an upload to the cloud, or written to during a download from the cloud.</param>
        /// <param name="direction">A <see cref="TransferDirection" /> value that indicates whether an uploaded or downloaded upload from or to the cloud is to be performed.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file transfer operation. </param>
        /// <param name="progressContext">A user-defined object that is passed back when the callback occurs.</param>
        void TransferAsyncProgress(
            Stream targetDataStream,
            TransferDirection direction,
            FileOperationProgressChanged progressCallback,
            object progressContext);

        /// <summary>
        /// Gets a <see cref="System.IO.Stream" /> instance that can be used to download file content from the cloud.
        /// </summary>
        /// <returns></returns>
        Stream GetDownloadStream();

        /// <summary>
        /// Gets a <see cref="System.IO.Stream" /> instance that can be used to upload file content to the cloud.
        /// </summary>
        /// <returns></returns>
        Stream GetUploadStream(long uploadSize);
    }
}
