/*
 * Holds fixed values shared by the backup service: a table from snapshot writer ids to display
 * names, the running service version, format templates for backup and metadata file names, names
 * and descriptions for filesystem components, folder names under the framework install, and
 * registry subkey paths. Static field initializers run in textual order before the static
 * constructor body, so the empty writer table and the version exist before the constructor fills
 * the table on first use of the class. Apart from that table, everything here is constant or
 * readonly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal static class Constants
    {
        /// <summary>
        /// WriterAndRequestor is 3, which is WriterOnly (1) and RequestorOnly (2) combined bitwise,
        /// and None (0) sets neither bit.
        /// </summary>
        internal enum VssAccessControlValues
        {
            None = 0,
            WriterOnly = 1,
            RequestorOnly = 2,
            WriterAndRequestor = 3,
        }

        #region VSS Writers

        /// <summary>
        /// Static and not readonly; it is filled by the static constructor, so it is already
        /// complete when any other code first reads it.
        /// </summary>
        internal static Dictionary<Guid, string> VssWriters = new Dictionary<Guid, string>();

        #endregion

        /// <summary>
        /// Parsed from the file version of the assembly that contains this class; new Version
        /// throws if that string is missing or malformed, and the failure surfaces as a
        /// TypeInitializationException on the first use of Constants.
        /// </summary>
        internal static readonly Version ServiceCurrentVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so two writer ids with the same Guid would make
        /// the type initializer fail and leave Constants unusable for the rest of the application
        /// domain.
        /// </summary>
        static Constants()
        {
            VssWriters.Add(SharedConstants.WriterIdSPVSSWriter, "SharePoint Writer");
            VssWriters.Add(SharedConstants.WriterIdSQLWriter, "SQL Server Writer");
            VssWriters.Add(SharedConstants.WriterIdSPSearch4Writer, "SPSearch4 Writer");
            VssWriters.Add(SharedConstants.WriterIdOSearch14Writer, "OSearch14 Writer");
            VssWriters.Add(SharedConstants.WriterIdOSearch15Writer, "OSearch15 Writer");
            VssWriters.Add(SharedConstants.WriterIdSystemWriter, "System Writer");
            VssWriters.Add(SharedConstants.WriterIdRegistryWriter, "Registry Writer");
            VssWriters.Add(SharedConstants.WriterIdIISMetabaseWriter, "IIS Metabase Writer");
            VssWriters.Add(SharedConstants.WriterIdIISConfigWriter, "IIS Config Writer");
        }

        #region Vss status file names

        /// <summary>
        /// Each extension includes its leading dot.
        /// </summary>
        internal const string VssCompressedBackupFileExtension = ".pb";
        internal const string VssFarmConfigurationFileExtension = ".pbfc";

        /// <summary>
        /// Templates for string.Format; the Op variants below add one more slot just before the
        /// .xml extension.
        /// </summary>
        internal const string BackupComponentsXmlFilename = "{0}.BackupComponents.xml";
        internal const string WriterMetadataXmlFilename = "{0}.{1}.WriterMetadata.xml";

        /// <summary>
        /// With arguments "Set1" and FullBackupSuffix this yields "Set1.BackupComponents_Full.xml";
        /// WriterMetadataXmlFilenameOp with "Set1", "W" and DifferentialBackupSuffix yields
        /// "Set1.W.WriterMetadata_Diff.xml".
        /// </summary>
        internal const string BackupComponentsXmlFilenameOp = "{0}.BackupComponents{1}.xml";
        internal const string WriterMetadataXmlFilenameOp = "{0}.{1}.WriterMetadata{2}.xml";

        internal const string FullBackupSuffix = "_Full";
        internal const string DifferentialBackupSuffix = "_Diff";
        #endregion Vss status file names

        #region Temporary directories

        internal const string FarmConfigurationDirectory = "SPBFarmConfiguration";

        /// <summary>
        /// Each component name template takes one argument in {0}; the display names and
        /// descriptions that go with it are fixed text.
        /// </summary>
        internal const string SharePointRootComponentName = "SharePoint_Root_{0}";
        internal const string SharePointRootComponentDisplayName = "SharePoint Hive";
        internal const string SharePointRootComponentDescription = "Filesystem directory structure containing the local SharePoint root files";
        /// <summary>
        /// Subkey paths with no hive prefix and a trailing backslash; they differ only in the
        /// version segment 14.0, 15.0 or 16.0 and share the value name Location.
        /// </summary>
        internal const string SharePoint2010RootLocationRegistryKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\";
        internal const string SharePoint2013RootLocationRegistryKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\";
        internal const string SharePoint2016RootLocationRegistryKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\16.0\";
        internal const string SharePointRootLocationRegistryName = "Location";

        internal const string GacRootComponentName = "Global_Assembly_Cache_{0}";
        internal const string GacRootComponentDisplayName = "Global Assembly Cache";
        internal const string GacRootComponentDescription = "Filesystem directory structure containing the local .NET Global Assembly Cache";
        /// <summary>
        /// Bare folder names with no path separators.
        /// </summary>
        internal const string GacRootComponentGacDirectory = "GAC";
        internal const string GacRootComponentGac32Directory = "GAC_32";
        internal const string GacRootComponentGac64Directory = "GAC_64";
        internal const string GacRootComponentGacMSILDirectory = "GAC_MSIL";

        internal const string NetFrameworkConfigComponentName = "NET_Framework_Configuration_{0}";
        internal const string NetFrameworkConfigComponentDisplayName = ".NET Framework Configuration";
        internal const string NetFrameworkConfigComponentDescription = "Filesystem directory structure containing the local .NET Framework configuration";
        /// <summary>
        /// Relative paths with no drive; each combined constant below equals a base folder joined
        /// to a version folder, for example NetFrameworkInstallDir32, a backslash and
        /// NetFrameworkInstallDir40 give NetFrameworkInstallDir40_32.
        /// </summary>
        internal const string NetFrameworkInstallDir = @"Microsoft.NET";
        internal const string NetFrameworkInstallDir32 = @"Microsoft.NET\Framework";
        internal const string NetFrameworkInstallDir64 = @"Microsoft.NET\Framework64";
        internal const string NetFrameworkInstallDir20 = @"v2.0.50727";
        internal const string NetFrameworkInstallDir35 = @"v3.5";
        internal const string NetFrameworkInstallDir40 = @"v4.0.30319";

        internal const string NetFrameworkInstallDir20_32 = @"Microsoft.NET\Framework\v2.0.50727";
        internal const string NetFrameworkInstallDir35_32 = @"Microsoft.NET\Framework\v3.5";
        internal const string NetFrameworkInstallDir40_32 = @"Microsoft.NET\Framework\v4.0.30319";
        internal const string NetFrameworkInstallDir20_64 = @"Microsoft.NET\Framework64\v2.0.50727";
        internal const string NetFrameworkInstallDir35_64 = @"Microsoft.NET\Framework64\v3.5";
        internal const string NetFrameworkInstallDir40_64 = @"Microsoft.NET\Framework64\v4.0.30319";
        internal const string NetFrameworkInstallDirTemporaryAspNetFiles = @"Temporary ASP.NET Files";

        internal const string WebApplicationRootsComponentName = "Web_Application_Roots_{0}";
        internal const string WebApplicationRootsComponentDisplayName = "SharePoint Web Application Roots";
        internal const string WebApplicationRootsComponentDescription = "Filesystem directory structure containing the SharePoint web application files";

        internal const string CertificateStoreComponentName = "Certificate_Store_{0}";
        internal const string CertificateStoreComponentDisplayName = "Certificate Store";
        internal const string CertificateStoreComponentDescription = "Certificates contained in the local system root certificate store";

        #endregion Temporary directories

        #region registry keys

        /// <summary>
        /// Subkey paths with no hive prefix; the VSS, writer, search and timer keys below are all
        /// subkeys of ServicesRegistryKey.
        /// </summary>
        internal const string ServicesRegistryKey = @"SYSTEM\CurrentControlSet\services";
        internal const string VssAccessControlRegistryKey = @"SYSTEM\CurrentControlSet\services\VSS\VssAccessControl";
        internal const string VssDiagRegistryKey = @"SYSTEM\CurrentControlSet\services\VSS\Diag";
        internal const string SP2010VssWriterServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\SPWriterV4";
        internal const string SP2010FoundationSearchServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\SPSearch4";
        internal const string SP2010ServerSearchServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\OSearch14";
        internal const string SP2013ServerSearchServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\OSearch15";
        internal const string SP2016ServerSearchServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\OSearch16";
        internal const string SP2010TimerServiceRegistryKey = @"SYSTEM\CurrentControlSet\services\SPTimerV4";

        /// <summary>
        /// Value under a service's key that holds the account the service runs as.
        /// </summary>
        internal const string ServiceUsernameRegistryValueName = "ObjectName";

        #endregion registry keys
    }
}
