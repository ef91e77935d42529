/*
 * Result of fetching several queue messages; Messages starts as an empty list, so it stays
 * non-null unless a caller assigns null.
 */
using System.Collections.Generic;

namespace Brabefen.Azure
{
    public class QueueMessagesResponse : Response
    {
        public QueueMessagesResponse()
        {
            Messages = new List<QueueMessageResponse>();
        }

        public List<QueueMessageResponse> Messages { get; set; }
    }
}
