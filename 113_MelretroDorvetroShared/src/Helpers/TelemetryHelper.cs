/*
 * Declares a set of numbered feature identifiers, nested as an enum inside a class that has no
 * other members. The numbers come from two explicit starting points, and every other member takes
 * the previous value plus one.
 */
using Melretro.Dorvetro.Shared.Config;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Security;

namespace Melretro.Dorvetro.Shared.Helpers
{
	public class TelemetryHelper
	{
		public enum FeatureName
		{
			/// <summary>
			/// Numbering starts at 1, so no member has the value 0, and default(FeatureName) is an
			/// unnamed value.
			/// </summary>
			GetFarmSizeDetails = 1,
			GetFarmVersion,
			NameBasedSearch,
			HierarchySearch,
			/// <summary>
			/// Numbering jumps to 10 here, leaving 5 through 9 unused. Members from this line on
			/// count upward from 10 with no gaps.
			/// </summary>
			Usage_Service_Operations_GranularBackupAll = 10,
			Usage_Service_Operations_GranularBackup_Schedule_RunNow,
			Usage_Service_Operations_GranularBackup_Schedule_Daily,
			Usage_Service_Operations_GranularBackup_Schedule_Weekly,
			Usage_Service_Operations_GranularBackup_Schedule_Monthly,
			Usage_Service_Operations_GranularBackup_Full,
			Usage_Service_Operations_GranularBackup_Differential,
			Usage_Service_Operations_GranularBackup_Tivoli,
			Usage_Service_Operations_GranularRestoreAll,
			Usage_Service_Operations_GranularRestore_InPlace,
			Usage_Service_Operations_GranularRestore_OutOfPlace,
			Usage_Service_Operations_GranularRestore_Local,
			Usage_Service_Operations_FarmBackupAll,
			Usage_Service_Operations_FarmBackup_Schedule_RunNow,
			Usage_Service_Operations_FarmBackup_Schedule_Daily,
			Usage_Service_Operations_FarmBackup_Schedule_Weekly,
			Usage_Service_Operations_FarmBackup_Schedule_Monthly,
			Usage_Service_Operations_FarmBackup_Full,
			Usage_Service_Operations_FarmBackup_Differential,
			Usage_Service_Operations_FarmBackup_Tivoli,
			Usage_Service_Operations_FarmRestoreAll,
			Usage_Service_Operations_FarmRestore_InPlace,
			Usage_Service_Operations_FarmRestore_OutOfPlace,
			Usage_Service_Operations_SelfServiceRecovery_HierarchySearch,
			Usage_Service_Operations_SelfServiceRecovery_NameBasedSearch,
			/// <summary>
			/// Because values after this point are implicit, inserting or removing a member
			/// renumbers every member that follows it. For example, this member is 35, and the next
			/// one is 36.
			/// </summary>
			Usage_Service_Operations_FarmBackup_CopyOnly,
            Usage_Service_Operations_GranularRestore_UISelection_QuickRestoreButton,
            Usage_Service_Operations_GranularRestore_UISelection_RestoreButton,
            Usage_Service_Operations_GranularRestore_SPDataType_SiteCollection,
            Usage_Service_Operations_GranularRestore_SPDataType_WebSite,
            Usage_Service_Operations_GranularRestore_SPDataType_List,
            Usage_Service_Operations_GranularRestore_SPDataType_Item,
            Usage_Service_Operations_GranularRestore_SPDataType_Folder,
            Usage_Service_Operations_GranularRestore_SPDataType_ListItem,
            Usage_Service_Operations_FarmComponent_ConfigurationDB,
            Usage_Service_Operations_FarmComponent_ContentDB,
            Usage_Service_Operations_FarmComponent_Search,
            Usage_Service_Operations_FarmComponent_ServiceApps,
            Usage_Service_Operations_FarmComponent_DotNetFrameworkConfig,
            Usage_Service_Operations_FarmComponent_CertStore,
			/// <summary>
			/// The indentation differs from its neighbours, but this is still an ordinary member in
			/// the run. Its value is 49.
			/// </summary>
			Usage_Service_Operations_FarmComponent_GAC,
            Usage_Service_Operations_FarmComponent_IISConfig,
            Usage_Service_Operations_FarmComponent_SPRegistry,
            Usage_Service_Operations_FarmComponent_Hive,
            Usage_Service_Operations_FarmComponent_WebAppRoots,
            Usage_Service_Operations_MountAndLink_BAKFile,
            Usage_Service_Operations_MountAndLink_FarmFullBackup,
            Usage_Service_Operations_MountAndLink_LinkedCDB,
            Usage_Service_Operations_MountAndLink_MDFFile,
            Usage_Service_Operations_MountAndLink_SPBackup,
            Usage_Service_FarmSizeDetails,
            /// <summary>
            /// As the last member, this takes the highest value, 61, which is 10 plus the 51
            /// members declared before it since GranularBackupAll.
            /// </summary>
            Usage_Service_FarmSPVersion
		}
	}
}
