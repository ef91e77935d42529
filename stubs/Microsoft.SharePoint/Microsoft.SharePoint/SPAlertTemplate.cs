// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPAlertTemplate
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Name { get; set; }
    }

    [System.Flags]
    public enum SPAlertDeliveryChannels
    {
        Email = 1, Sms = 2
    }
}
