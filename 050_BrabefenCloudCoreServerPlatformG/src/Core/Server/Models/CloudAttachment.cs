namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>A file attached to a mail message (ParentId names the message).</summary>
    public class CloudAttachment : CloudFile
    {
    }
}
