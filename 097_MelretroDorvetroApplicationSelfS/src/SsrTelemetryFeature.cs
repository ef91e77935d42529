namespace Melretro.Dorvetro.Application.SelfServiceCommon 
{
    /// <summary>
    /// features available to the user of Self-Service Recovery,
    /// used for recording the amount of times a feature has been
    /// used on the server
    /// </summary>
    public enum SsrTelemetryFeature
    {
        NameBasedSearch,
        HierarchySearch,
        FullTextSearch = NameBasedSearch,
        SelfServiceSearch = NameBasedSearch,
        BrowseHierarchical = HierarchySearch,
        SelfServiceBrowse = HierarchySearch,
        Unsupported         // always leave this entry last
    }
}
