/*
 * Answers whether a given extension belongs to a supported file type.
 */
namespace Brabefen.ContentAnalysis.Common
{
    public interface IFileTypeService
    {
        bool IsSupportedFileType(string extension);
    }
}
