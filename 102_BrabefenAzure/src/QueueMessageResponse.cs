namespace Brabefen.Azure
{
    public class QueueMessageResponse
    {
    }
}
