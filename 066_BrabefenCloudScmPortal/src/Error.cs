namespace Brabefen.Cloud.Scm.Portal
{
    /// <summary>Error codes the portal answers with in OData errors.</summary>
    public enum Error
    {
        InvalidProfile = 1
    }
}
