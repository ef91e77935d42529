/*
 * Holds shared message text, such as the one reported when a queue has no messages.
 */
namespace Brabefen.Azure
{
    public class StringConstants
    {
        public const string QueueIsEmpty = "Queue is empty";
    }
}
