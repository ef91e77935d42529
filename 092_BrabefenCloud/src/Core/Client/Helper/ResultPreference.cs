namespace Brabefen.Cloud.Core.Client.Helper
{
    /// <summary>How much of a written entity is read back.</summary>
    public enum ResultPreference
    {
        /// <summary>The whole stored entity.</summary>
        Full = 0,
        /// <summary>Only the written properties (and the keys).</summary>
        Partial = 1,
        /// <summary>Only the keys.</summary>
        KeyOnly = 2,
    }
}
