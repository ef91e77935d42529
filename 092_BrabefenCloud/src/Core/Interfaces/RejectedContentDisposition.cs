namespace Brabefen.Cloud.Core.Interfaces
{
    /// <summary>
    /// Enum to define the default disposition of the rejected content.
    /// </summary>
    public enum RejectedContentDisposition
    {
        /// <summary>
        /// Retry the content in case of rejection of content.
        /// </summary>
        Retry = 1,
        /// <summary>
        /// Drop the content in case of rejection of content.
        /// </summary>
        Drop = 2,
        /// <summary>
        /// Throw the content in case of rejection of content.
        /// </summary>
        Throw = 3,
        Skip = 4,
        Handled = 5,
        // (088 OneDrive / SharePoint Online)
        Ignore = 6,
        Abort = 7
    }
}
