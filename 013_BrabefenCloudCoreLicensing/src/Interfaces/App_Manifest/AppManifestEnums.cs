namespace Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest
{
    public enum AppType
    {
        Application
    }

    public enum MetricType
    {
        Incremental
    }

    public enum MetricQualityOfService
    {
        Critical
    }

    public enum PreviewType
    {
        Image
    }

    public enum QuotaType
    {
        Lifetime
    }

    public enum ResourceType
    {
        Url
    }

    public enum ServiceType
    {
        Feature
    }
}
