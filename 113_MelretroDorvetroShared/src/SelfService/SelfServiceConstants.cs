/*
 * Collects the names of the self-service farm properties, their default values and the allowed
 * ranges for the numeric ones. GetFarmPropertyKeys finds the names by reflection, so any new
 * public field whose name starts with KEY_ is returned with no other change, and a field that
 * isn't a key must avoid that prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.SelfService
{
    public static class SelfServiceConstants
    {
        #region Property Keys

        public const String KEY_BROWSE_MAXIMUM_RESULT_COUNT_RETURNED = "BrowseMaximumResultCountReturned";
        public const String KEY_DOMAIN_GROUP_MEMBERSHIP_QUERY_LIMIT = "DomainGroupMembershipQueryLimit";
        public const String KEY_HELP_LINK_URL = "HelpLinkUrl";
        public const String KEY_IS_HELP_LINK_ACTIVE = "IsHelpLinkActive";
        public const String KEY_MANAGEMENT_SERVICE_FARM = "ManagementServiceFarm";
        public const String KEY_MANAGEMENT_SERVICE_HOST = "ManagementServiceHost";
        public const String KEY_MANAGEMENT_SERVICE_PORT = "ManagementServicePort";
        public const String KEY_MAXIMUM_DOWNLOAD_SIZE = "MaximumDownloadSize";
        public const String KEY_SEARCH_MAXIMUM_RESULT_COUNT_RETURNED = "SearchMaximumResultCountReturned";
        public const String KEY_ULS_LOGGING_SEVERITY = "UlsLoggingSeverity";

        #endregion

        #region Property Default Values

        /// <summary>
        /// Each ranged default lies inside its bounds below, for example browse at 1000 within 20
        /// to 9999 and download size at 250 within 1 to 9999.
        /// </summary>
        public const Int32 VALUE_DEFAULT_BROWSE_MAXIMUM_RESULT_COUNT_RETURNED = 1000;
        public const Int32 VALUE_DEFAULT_DOMAIN_GROUP_MEMBERSHIP_QUERY_LIMIT = 1000;
        public const Boolean VALUE_DEFAULT_IS_HELP_LINK_ACTIVE = true;
        public const String VALUE_DEFAULT_MANAGEMENT_SERVICE_FARM = "Default Farm";
        public const String VALUE_DEFAULT_MANAGEMENT_SERVICE_HOST = "localhost";
        public const UInt32 VALUE_DEFAULT_MANAGEMENT_SERVICE_PORT = 7484;
        public const UInt32 VALUE_DEFAULT_MAXIMUM_DOWNLOAD_SIZE = 250;
        public const Int32 VALUE_DEFAULT_SEARCH_MAXIMUM_RESULT_COUNT_RETURNED = 1000;
        public const UlsLoggingSeverity VALUE_DEFAULT_ULS_LOGGING_SEVERITY = UlsLoggingSeverity.Warning;

        #endregion

        #region Method

        public static IEnumerable<String> GetFarmPropertyKeys()
        {
            // GetFields without flags returns public fields, constants included as static fields,
            // so GetValue(null) can read each one; the ten KEY_ values come back in the order
            // reflection gives. The query is lazy, so the reflection runs again on every
            // enumeration.
            return typeof(SelfServiceConstants)
                .GetFields()
                .Where(fieldInfo => fieldInfo.Name.StartsWith("KEY_"))
                .Select(field => field.GetValue(null).ToString());
        }

        #endregion

        #region Value Default Values

        /// <summary>
        /// Exposed as a property over the private template constant, which keeps the template off
        /// the public fields; the {topic} placeholder comes back unreplaced.
        /// </summary>
        public static String VALUE_DEFAULT_HELP_LINK_URL
        {
            get
            {
                return VALUE_DEFAULT_HELP_LINK_URL_TEMPLATE;
            }
        }

        private const String VALUE_DEFAULT_HELP_LINK_URL_TEMPLATE = "http://www.vendor.example/help/SharePoint-Backup/Default_CSH.htm#/{topic}|WebHelpSkin";

        #endregion

        #region Range Values

        /// <summary>
        /// Only the browse, domain group membership, download size and search settings have bounds
        /// here; the port, host, farm, help link and logging severity have none. The download size
        /// bounds are UInt32, matching its default.
        /// </summary>
        public const Int32 VALUE_MINIMUM_BROWSE_MAXIMUM_RESULT_COUNT_RETURNED = 20;
        public const Int32 VALUE_MINIMUM_DOMAIN_GROUP_MEMBERSHIP_QUERY_LIMIT = 20;
        public const UInt32 VALUE_MINIMUM_MAXIMUM_DOWNLOAD_SIZE = 1;
        public const Int32 VALUE_MINIMUM_SEARCH_MAXIMUM_RESULT_COUNT_RETURNED = 20;
        public const Int32 VALUE_MAXIMUM_BROWSE_MAXIMUM_RESULT_COUNT_RETURNED = 9999;
        public const Int32 VALUE_MAXIMUM_DOMAIN_GROUP_MEMBERSHIP_QUERY_LIMIT = 9999;
        public const UInt32 VALUE_MAXIMUM_MAXIMUM_DOWNLOAD_SIZE = 9999;
        public const Int32 VALUE_MAXIMUM_SEARCH_MAXIMUM_RESULT_COUNT_RETURNED = 9999;

        #endregion
    }
}
