/*
 * Result of deleting a container, adding nothing to Response's Success and Details.
 */
namespace Brabefen.Azure
{
    public class DeleteContainerReponse : Response
    {
        public DeleteContainerReponse()
            : base()
        {
        }
    }
}
