// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A feature's event receiver: the host calls it when the feature is installed, activated, deactivated or uninstalled.</summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    /// <summary>What a feature receiver is called with: the feature (activated on its parent) and its definition.</summary>
    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }
}
