namespace Brabefen.ContentAnalysis.Utility
{
    /// <summary>
    /// Logon types of LogonUser (advapi32)
    /// </summary>
    public enum LogonType
    {
        Logon32LogonInteractive = 2,
        Logon32LogonNetwork = 3,
        Logon32LogonBatch = 4,
        Logon32LogonService = 5,
        Logon32LogonUnlock = 7,
        Logon32LogonNetworkCleartext = 8,
        Logon32LogonNewCredentials = 9
    }

    /// <summary>
    /// Logon providers of LogonUser (advapi32)
    /// </summary>
    public enum LogonProvider
    {
        Logon32ProviderDefault = 0,
        Logon32ProviderWinnt35 = 1,
        Logon32ProviderWinnt40 = 2,
        Logon32ProviderWinnt50 = 3
    }
}
