/*
 * Exposes the self-service application's settings as static, lazily cached values read from
 * SharePoint property bags. Most settings check the current site's web application first. They
 * fall back to the farm, and then to a built-in default when the value is missing or does not
 * parse. The ManagementService settings read only the farm. A resolved value is stored in a static
 * field on first read and normally returned from there afterwards. Later property-bag changes are
 * therefore not seen, and the web application consulted is the one the first calling request
 * belonged to.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared.SelfService;


namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public static class SelfServiceSettings
    {
        /// <summary>
        /// These are the backing caches, where no value means not yet resolved. Nothing locks them,
        /// so concurrent first reads may each do the lookup and store the same result.
        /// </summary>
        private static int? _propBrowseMaximumResultCountReturned;
        private static int? _propDomainGroupMembershipQueryLimit;
        private static string _propHelpLinkUrl;
        private static bool? _propIsHelpLinkActive;
        private static string _propManagementServiceFarm;
        private static string _propManagementServiceHost;
        private static uint? _propManagementServicePort;
        private static uint? _propMaximumDownloadSize;
        private static int? _propSearchMaximumResultCountReturned;
        /// <summary>
        /// Unlike the other caches this one is not nullable. The getter treats the value Off as not
        /// yet resolved.
        /// </summary>
        private static UlsLoggingSeverity _propUlsLoggingSeverity;

        /// <summary>
        /// The web-application property comes first. The farm is asked only when that property is
        /// absent (null), and the default is used last. A web-application value that exists but
        /// does not parse goes straight to the default. For example, web app "abc" with farm "50"
        /// yields the default, not 50.
        /// </summary>
        public static int BrowseMaximumResultCountReturned
        {
            get
            {
                if (!_propBrowseMaximumResultCountReturned.HasValue)
                {
                    object objValue = GetWebAppPropertyValue("BrowseMaximumResultCountReturned");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("BrowseMaximumResultCountReturned");
                    }
                    int testValue;
                    if (objValue == null || !Int32.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_BROWSE_MAXIMUM_RESULT_COUNT_RETURNED;
                    }
                    // Whichever value was chosen goes through ToString and Int32.Parse, so the
                    // default constant must format as a valid integer.
                    _propBrowseMaximumResultCountReturned = Int32.Parse(objValue.ToString());
                }
                return _propBrowseMaximumResultCountReturned.Value;
            }
        }

        public static int DomainGroupMembershipQueryLimit
        {
            get
            {
                if (!_propDomainGroupMembershipQueryLimit.HasValue)
                {
                    object objValue = GetWebAppPropertyValue("DomainGroupMembershipQueryLimit");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("DomainGroupMembershipQueryLimit");
                    }
                    int testValue;
                    if (objValue == null || !Int32.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_DOMAIN_GROUP_MEMBERSHIP_QUERY_LIMIT;
                    }
                    _propDomainGroupMembershipQueryLimit = Int32.Parse(objValue.ToString());
                }
                return _propDomainGroupMembershipQueryLimit.Value;
            }
        }

        /// <summary>
        /// A missing, empty or whitespace value falls back to the default. Whitespace around a
        /// non-empty value is kept, since only the test trims. A blank web-application value skips
        /// the farm.
        /// </summary>
        public static string HelpLinkUrl
        {
            get
            {
                if (_propHelpLinkUrl == null)
                {
                    object objValue = GetWebAppPropertyValue("HelpLinkUrl");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("HelpLinkUrl");
                    }
                    if (objValue == null || objValue.ToString().Trim().Length == 0)
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_HELP_LINK_URL;
                    }
                    _propHelpLinkUrl = objValue.ToString();
                }
                return _propHelpLinkUrl;
            }
        }

        /// <summary>
        /// Defaults to true unless a property bag holds something Boolean.TryParse accepts, such as
        /// "True" or "false" in any letter case.
        /// </summary>
        public static bool IsHelpLinkActive
        {
            get
            {
                if (!_propIsHelpLinkActive.HasValue)
                {
                    object objValue = GetWebAppPropertyValue("IsHelpLinkActive");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("IsHelpLinkActive");
                    }
                    bool testValue;
                    if (objValue == null || !Boolean.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = true;
                    }
                    _propIsHelpLinkActive = Boolean.Parse(objValue.ToString());
                }
                return _propIsHelpLinkActive.Value;
            }
        }

        /// <summary>
        /// This setting is farm-only and never consults the web application. A missing or blank
        /// value becomes "Default Farm".
        /// </summary>
        public static string ManagementServiceFarm
        {
            get
            {
                if (_propManagementServiceFarm == null)
                {
                    object objValue = GetFarmPropertyValue("ManagementServiceFarm");
                    if (objValue == null || objValue.ToString().Trim().Length == 0)
                    {
                        objValue = "Default Farm";
                    }
                    _propManagementServiceFarm = objValue.ToString();
                }
                return _propManagementServiceFarm;
            }
        }

        /// <summary>
        /// Farm-only as well, defaulting to "localhost" when missing or blank.
        /// </summary>
        public static string ManagementServiceHost
        {
            get
            {
                if (_propManagementServiceHost == null)
                {
                    object objValue = GetFarmPropertyValue("ManagementServiceHost");
                    if (objValue == null || objValue.ToString().Trim().Length == 0)
                    {
                        objValue = "localhost";
                    }
                    _propManagementServiceHost = objValue.ToString();
                }
                return _propManagementServiceHost;
            }
        }

        /// <summary>
        /// This setting is farm-only and unsigned. A value such as "-1" or "abc" fails
        /// UInt32.TryParse and the default constant is used, which must itself re-parse as an
        /// unsigned integer.
        /// </summary>
        public static uint ManagementServicePort
        {
            get
            {
                if (!_propManagementServicePort.HasValue)
                {
                    object objValue = GetFarmPropertyValue("ManagementServicePort");
                    uint testValue;
                    if (objValue == null || !UInt32.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_MANAGEMENT_SERVICE_PORT;
                    }
                    _propManagementServicePort = UInt32.Parse(objValue.ToString());
                }
                return _propManagementServicePort.Value;
            }
        }

        /// <summary>
        /// Resolves like BrowseMaximumResultCountReturned but as an unsigned integer, so negative
        /// values also fall to the default.
        /// </summary>
        public static uint MaximumDownloadSize
        {
            get
            {
                if (!_propMaximumDownloadSize.HasValue)
                {
                    object objValue = GetWebAppPropertyValue("MaximumDownloadSize");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("MaximumDownloadSize");
                    }
                    uint testValue;
                    if (objValue == null || !UInt32.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_MAXIMUM_DOWNLOAD_SIZE;
                    }
                    _propMaximumDownloadSize = UInt32.Parse(objValue.ToString());
                }
                return _propMaximumDownloadSize.Value;
            }
        }

        public static int SearchMaximumResultCountReturned
        {
            get
            {
                if (!_propSearchMaximumResultCountReturned.HasValue)
                {
                    object objValue = GetWebAppPropertyValue("SearchMaximumResultCountReturned");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("SearchMaximumResultCountReturned");
                    }
                    int testValue;
                    if (objValue == null || !Int32.TryParse(objValue.ToString(), out testValue))
                    {
                        objValue = SelfServiceConstants.VALUE_DEFAULT_SEARCH_MAXIMUM_RESULT_COUNT_RETURNED;
                    }
                    _propSearchMaximumResultCountReturned = Int32.Parse(objValue.ToString());
                }
                return _propSearchMaximumResultCountReturned.Value;
            }
        }

        /// <summary>
        /// Because Off marks the cache as empty, a resolved Off is not kept. Each read then repeats
        /// both property-bag lookups, while any other value is cached after the first read.
        /// </summary>
        public static UlsLoggingSeverity UlsLoggingSeverity
        {
            get
            {
                if (_propUlsLoggingSeverity == UlsLoggingSeverity.Off)
                {
                    object objValue = GetWebAppPropertyValue("UlsLoggingSeverity");
                    if (objValue == null)
                    {
                        objValue = GetFarmPropertyValue("UlsLoggingSeverity");
                    }
                    // For a string value, Enum.IsDefined accepts only an exact, case-sensitive
                    // member name ("Warning", not "warning"), even though Enum.Parse below ignores
                    // case. Anything rejected becomes Warning.
                    if (objValue == null || !Enum.IsDefined(typeof(UlsLoggingSeverity), objValue))
                    {
                        objValue = UlsLoggingSeverity.Warning;
                    }
                    _propUlsLoggingSeverity = (UlsLoggingSeverity)Enum.Parse(typeof(UlsLoggingSeverity), objValue.ToString(), true);
                }
                return _propUlsLoggingSeverity;
            }
        }

        /// <summary>
        /// Reads one key of the local farm's property bag under elevated privileges and yields null
        /// when the key is absent. The result leaves the parameterless delegate through the
        /// captured local.
        /// </summary>
        private static object GetFarmPropertyValue(string propertyName)
        {
            object propertyValue = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                propertyValue = SPFarm.Local.Properties[propertyName];
            });
            return propertyValue;
        }

        /// <summary>
        /// Depends on SPContext.Current being set. Outside a SharePoint request it is null, and the
        /// dereference throws.
        /// </summary>
        private static object GetWebAppPropertyValue(string propertyName)
        {
            object propertyValue = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // The new SPSite, opened by ID inside the elevated block, carries the elevated
                // identity, which the context's own SPSite would not. The using block disposes
                // only this new object.
                using (SPSite spSite = new SPSite(SPContext.Current.Site.ID))
                {
                    propertyValue = spSite.WebApplication.Properties[propertyName];
                }
            });
            return propertyValue;
        }
    }
}
