namespace Brabefen.Cloud.Core.Server.Platform.OneDrive
{
    /// <summary>
    /// The 3 possible states of redirection
    /// </summary>
    [System.Obsolete]
    public enum RedirectionStatus
    {
        /// <summary>
        /// Redirection is either not needed or has already been done
        /// </summary>
        Ok,

        /// <summary>
        /// Redirection is needed
        /// </summary>
        ShouldRedirect,

        /// <summary>
        /// User is not permitted to redirect
        /// </summary>
        CanNotRedirect,
    }
}
