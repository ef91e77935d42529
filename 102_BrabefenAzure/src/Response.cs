/*
 * Base result for the response types, a Success flag plus Details text that starts empty rather
 * than null.
 */
namespace Brabefen.Azure
{
    public class Response
    {
        public Response()
        {
            Details = string.Empty;
        }

        public bool Success { get; set; }

        public string Details { get; set; }
    }
}
