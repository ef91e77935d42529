/*
 * Wraps one content-type string; ResultInfo holds a list of these.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class FileContentTypeInfo
    {
        public string ContentType { get; set; }

    }
}
