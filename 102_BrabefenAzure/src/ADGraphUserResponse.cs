/*
 * Extends Response with separate flags for a missing user and a rejected request.
 */
namespace Brabefen.Azure
{
    public class ADGraphUserResponse : Response
    {
        public bool UserNotFoundStatus { get; set; }
        public bool BadRequestStatus { get; set; }
    }
}
