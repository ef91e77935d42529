/*
 * Result of a blob download, with only Response's Success and Details.
 */
namespace Brabefen.Azure
{
    public class DownloadResponse : Response
    {
        public DownloadResponse()
            : base()
        {
        }
    }
}
