/*
 * Result of deleting a queue, adding a Skipped flag beside Response's Success and Details.
 */
namespace Brabefen.Azure
{
    public class DeleteQueueReponse : Response
    {
        public DeleteQueueReponse()
            : base()
        {
        }

        public bool Skipped { get; set; }
    }
}
