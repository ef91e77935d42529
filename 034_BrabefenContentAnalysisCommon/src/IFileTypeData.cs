/*
 * Supplies the supported file types as a list of FileTypeInfo entries.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IFileTypeData
    {
        List<FileTypeInfo> GetSupportedFileTypes();
    }
}
