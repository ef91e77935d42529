using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;
using System;

namespace Brabefen.ContentAnalysis.Common.Mapper
{
    /// <summary>
    /// File Type mapper
    /// </summary>
    public static class FileTypeMapper
    {
        /// <summary>
        /// To convert model to dto
        /// </summary>
        public static FileTypeDto ConvertToDto(this FileTypeInfo info)
        {
            return new FileTypeDto()
            {
                FileType = info.FileType,
                Extension = info.Extension
            };
        }
    }
}
