/*
 * Result of a blob upload, with only Response's Success and Details.
 */
namespace Brabefen.Azure
{
    public class UploadResponse : Response
    {
        public UploadResponse()
            : base()
        {
        }
    }
}
