/*
 * Holds the backup service's fixed strings and numbers: file suffixes for archives, catalogs and
 * backup-set metadata, the index directory and status-cache file names, query and list-size
 * limits, shutdown and polling counts, registry paths and value names, command-line argument
 * names, and SharePoint product identifiers paired with display names. Because these are const
 * fields, the compiler copies each value into every assembly that uses it, so changing one means
 * rebuilding those assemblies too.
 */
using System.IO;

namespace Melretro.Dorvetro.Service.Backup
{
    internal static class BackupServiceConstants
    {
        // files suffixes
        internal const string FileSuffix_CompressedFileDataArchive = ".pba";
        /// <summary>Start time in a backup set's directory name.</summary>
        internal const string BackupSetDateFormat = "yyyyMMdd-HHmmss";
        /// <summary>
        /// Each archive or metadata kind is told apart only by its suffix, so every suffix here
        /// must stay distinct from the others and from the catalog suffixes below.
        /// </summary>
        internal const string FileSuffix_CompressedObjectArchive = ".pbo";
        internal const string FileSuffix_BackupSetMetadata = ".pbmd";

        // index files stuff
        internal const string IndexDirectory = "indexes";
        internal const string FileSuffix_FullCatalog = ".pbcf";
        internal const string FileSuffix_LightweightCatalog = ".pbcl";
        /// <summary>
        /// SequentialScan tells the operating system that catalog files are read from start to end,
        /// which lets it tune its read-ahead caching for that pattern.
        /// </summary>
        internal const FileOptions FileOptions_CatalogFile = FileOptions.SequentialScan;
        internal const int FileStreamCacheSize = 4096;

        // status cache file
        internal const string StatusCacheFileName = "DorvetroStatusCache-{0}.tmp";

        // for custom name index file based on operation Guid
        public const string VssBackupMetadataFilename = "VssBackupMetadata.pb";
        public const string VssBackupMetadataFilenameFull = "VssBackupMetadata_Full.pb";
        public const string VssBackupMetadataFilenameDiff = "VssBackupMetadata_Diff.pb";
        /// <summary>
        /// The format argument is placed straight after "VssBackupMetadata" with no separator, so
        /// an argument "X" yields "VssBackupMetadataX.pb".
        /// </summary>
        public const string VssBackupMetadataFilenameByOperation = "VssBackupMetadata{0}.pb";

        // sharepoint policy
        public const string PolicyRoleDescription = "Melretro SharePoint backup service user";

        // db import info
        internal const string SpFileRestoreTempFilename = "temp.pb";
        /// <summary>
        /// Evaluates to 10,485,760, which is exactly 10 × 1024 × 1024.
        /// </summary>
        internal const int SpFileRestoreMemoryFailPointThreshhold = 1024 * 1024 * 10; // 10MB

        // query limit
        internal const int SPQueryRowLimit = 1000;
        /// <summary>
        /// 10,000 is ten times the 1,000-row query limit above.
        /// </summary>
        internal const int MaxNumListItemsInPBList = 10000;

        /// <summary>
        /// Zero, so any retry count compared against this constant allows no extra attempts.
        /// </summary>
        internal const int MaxDecompressionRetries = 0;

        /// <summary>
        /// Pairs with the iteration count below, giving four waits of 5 units each, or 20 units in
        /// all if the waits run one after another.
        /// </summary>
        internal const int ShutdownWaitForAbortedOperationsTime = 5;
        internal const int ShutdownWaitForAbortedOperationsIterations = 4;

        /// <summary>
        /// The unit is not stated here; it is the same bare 5 as the shutdown wait above.
        /// </summary>
        internal const int PollManagementServiceInterval = 5;

        internal const string DllName_NRV = "Melretro_compression1_x64.dll";

        // registry values to retrieve template path
        internal const string MOSS_2007_REGISTRY_PATH = @"SOFTWARE\Microsoft\Office Server\12.0";
        /// <summary>
        /// These subkeys differ only in their major version, from 12.0 through 16.0; the
        /// BuildVersion and TemplatePath value names below are read beneath whichever subkey
        /// applies.
        /// </summary>
        internal const string MOSS_2010_REGISTRY_PATH = @"SOFTWARE\Microsoft\Office Server\14.0";
        internal const string MOSS_2013_REGISTRY_PATH = @"SOFTWARE\Microsoft\Office Server\15.0";
        internal const string MOSS_2016_REGISTRY_PATH = @"SOFTWARE\Microsoft\Office Server\16.0";
        internal const string MOSS_BUILD_VERSION = "BuildVersion";
        internal const string MOSS_TEMPLATE_PATH = "TemplatePath";

        /// <summary>
        /// The three port and service arguments start with a dash and are all lower case, whereas
        /// the suspend argument further down has no dash and uses mixed case.
        /// </summary>
        internal const string Arg_ManagementService = "-managementservice";
        internal const string Arg_ManagementServicePort = "-managementserviceport";
        internal const string Arg_BackupServicePort = "-backupserviceport";
        internal const string Arg_MaxNumWorkflowHistoryListItems = "-maxnumworkflowhistorylistitems";
        internal const string Arg_SuspendBackupService = "SuspendBackupService";

        internal const string AdminWebApplicationName = "Administration web application";
        internal const string BackupMediaSetSoftwareName = "Melretro SharePoint backup";

        /// <summary>
        /// InstalledProducts paths exist here for versions 14.0 and 15.0 only.
        /// </summary>
        public const string RegistryPathSharePoint2010InstalledProducts = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\WSS\InstalledProducts";

        public const string RegistryPathSharePoint2013InstalledProducts = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\WSS\InstalledProducts";

        //  MOSS 2010
        //      - Standard                                  - ProductName    - GUID
        public const string SkuSharePointFoundation2010 = @"BEED1F75-C398-4447-AEF1-E66E1F0DF91E";
        /// <summary>
        /// Each Sku constant is a GUID written in upper case without braces, and the ProductName
        /// constant right after it is the display name for that GUID.
        /// </summary>
        public const string ProductNameSharePointFoundation2010 = @"SharePoint Foundation 2010";

        public const string SkuSearchServerExpress2010 = @"1328E89E-7EC8-4F7E-809E-7E945796E511";
        public const string ProductNameSearchServerExpress2010 = @"Search Server Express 2010";

        public const string SkuSharePointServer2010StandardTrial = @"B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0";
        public const string ProductNameSharePointServer2010StandardTrial = @"SharePoint Server 2010 Standard Trial";

        public const string SkuSharePointServer2010Standard = @"3FDFBCC8-B3E4-4482-91FA-122C6432805C";
        public const string ProductNameSharePointServer2010Standard = @"SharePoint Server 2010 Standard";

        //      - Enterprise

        public const string SkuSharePointServer2010EnterpriseTrial = @"88BED06D-8C6B-4E62-AB01-546D6005FE97";
        public const string ProductNameSharePointServer2010EnterpriseTrial = @"SharePoint Server 2010 Enterprise Trial";

        public const string SkuSharePointServer2010Enterprise = @"D5595F62-449B-4061-B0B2-0CBAD410BB51";
        public const string ProductNameSharePointServer2010Enterprise = @"SharePoint Server 2010 Enterprise";

        public const string SkuSearchServer2010Trial = @"BC4C1C97-9013-4033-A0DD-9DC9E6D6C887";
        public const string ProductNameSearchServer2010Trial = @"Search Server 2010 Trial";

        public const string SkuSearchServer2010 = @"08460AA2-A176-442C-BDCA-26928704D80B";
        public const string ProductNameSearchServer2010 = @"Search Server 2010";

        // Additional MOSS 2010 products, that are not SKUs
        public const string SkuProjectServer2010Trial = @"84902853-59F6-4B20-BC7C-DE4F419FEFAD";
        public const string ProductNameProjectServer2010Trial = @"Project Server 2010 Trial";

        public const string SkuProjectServer2010 = @"ED21638F-97FF-4A65-AD9B-6889B93065E2";
        public const string ProductNameProjectServer2010 = @"Project Server 2010";

        public const string SkuOfficeWebCompanions2010 = @"926E4E17-087B-47D1-8BD7-91A394BC6196";
        public const string ProductNameOfficeWebCompanions2010 = @"Office Web Companions 2010";
    }
}
