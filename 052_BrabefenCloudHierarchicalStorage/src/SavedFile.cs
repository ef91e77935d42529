using System;
using System.IO;

namespace Brabefen.Cloud.HierarchicalStorage.Client.Contracts
{
    /// <summary>
    /// Contains the necessary information to store a file.
    /// </summary>
    public class SavedFile
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SavedFile"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="contentStream">The content stream.</param>
        public SavedFile(string fileName, Stream contentStream)
        {
            FileName = fileName ?? throw new ArgumentNullException("fileName");
            ContentSream = contentStream ?? throw new ArgumentNullException("contentStream");
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// User inputted file name, used for the saved blob creation.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Actual file content stream.
        /// </summary>
        public Stream ContentSream { get; private set; }

        /// <summary>
        /// Application responsible for the file, used as metadata for the stored blob.
        /// </summary>
        public Guid? AppId { get; set; }

        /// <summary>
        /// Job execution id responsible for the file, used as metadata for the stored blob.
        /// </summary>
        public Guid? JobId { get; set; }

        /// <summary>
        /// Id from an existent file, when the save request is for updating an already uploaded blob.
        /// </summary>
        public Guid? StorageId { get; set; }

        /// <summary>
        /// Stored blob retention date.
        /// </summary>
        public DateTime? Retention { get; set; }

        #endregion
    }
}
