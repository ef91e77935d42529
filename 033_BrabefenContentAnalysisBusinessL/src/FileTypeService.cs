namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Entities;

    /// <summary>
    /// The File type service.
    /// </summary>
    public class FileTypeService : IFileTypeService
    {
        /// <summary>
        /// The _supported file types.
        /// </summary>
        private List<FileTypeInfo> _supportedFileTypes;

        /// <summary>
        /// The _file type data.
        /// </summary>
        private readonly IFileTypeData _fileTypeData;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTypeService"/> class.
        /// Initializes a new instance of the <see cref="FileTypeService"/> class.
        /// </summary>
        /// <param name="fileTypeData">
        /// The file type data.
        /// </param>
        public FileTypeService(IFileTypeData fileTypeData)
        {
            Guard.ArgumentNotNull(fileTypeData, "fileTypeData");
            this._fileTypeData = fileTypeData;

            this._supportedFileTypes = new List<FileTypeInfo>();
        }

        /// <summary>
        /// Check whether the file extension is supported by FA
        /// </summary>
        /// <param name="extension">The file extension type</param>
        /// <returns>IsSupported filetype, true if file is FA support file,else false</returns>
        public bool IsSupportedFileType(string extension)
        {
            Guard.ArgumentNotNull(extension, "extension");

            ////make sure file type format is with dot
            string ext = extension.StartsWith(".", StringComparison.OrdinalIgnoreCase) ? extension.ToLowerInvariant() : $".{extension.ToLowerInvariant()}";

            if (!this._supportedFileTypes.Any())
            {
                this._supportedFileTypes = this._fileTypeData.GetSupportedFileTypes();
            }

            return this._supportedFileTypes.Any(x => x.Extension.ToLowerInvariant().Equals(ext, StringComparison.OrdinalIgnoreCase));
        }
    }
}
