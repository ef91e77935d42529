namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// The protection provider plug-ins SPProtectionProviderManager loads. Callers name them in
    /// several ways; every other name is an alias of the provider that serves it.
    /// </summary>
    public enum SPProtectionProviderType
    {
        /// <summary>PBContentBackup.dll: content, SQL, service-application and live-farm queries.</summary>
        Main,
        /// <summary>PBVSSBackup.dll.</summary>
        Vss,
        /// <summary>PBCdbBackup.dll, content-database mounts.</summary>
        CdbRestore,
        /// <summary>PBCdbBackup.dll, partial restores from a mounted content database.</summary>
        CdbPartialRestore,

        Content = Main, CONTENT = Main, ContentProtectionProvider = Main, SharePoint = Main, DbSnapper = Main,
        QueryOm = Main, ThirdPartyWriter = Main, Local = Main, Sql = Main, SSP = Main,
        VSS = Vss, Store = Vss, VssApiAndSqlIntegration = Vss,
        CDB = CdbRestore, Cdb = CdbRestore, CdbMountAndAttach = CdbRestore
    }
}
