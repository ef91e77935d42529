using System;
using System.Configuration;

namespace Brabefen.Cloud.HierarchicalStorage.Service
{
    public static class AppSettings
    {
        public enum AppMode
        {
            Cloud = 1,

            OnPrem = 2
        }

        private static AppMode _applicationMode;
        private const String OnPremMode = "ScmOnPrem";
        /// <summary>
        /// Gets the applications environment mode. This is used to determine what infrastructure needs to be used.
        /// </summary>
        public static AppMode ApplicationMode
        {
            get
            {
                if (_applicationMode == default(AppMode))
                {
                    string appMode = ConfigurationManager.AppSettings["AppMode"];

                    //Azure env is using Brabefen.Cloud.Authorization.Service.OnPrem while config file had
                    //<add key="AppMode" value="ScmOnPrem" />
                    //this is conflicting with AppMode of OnPrem of authorization service, so it is changed right here rather than changing config to "OnPrem".
                    appMode = OnPremMode.Equals(appMode) ? "OnPrem" : appMode;

                    _applicationMode = AppMode.Cloud;

                    AppMode mode;
                    if (Enum.TryParse(appMode, true, out mode))
                    {
                        _applicationMode = mode;
                    }

                    if (Enum.IsDefined(typeof(AppMode), mode.ToString()))
                    {
                        _applicationMode = mode;
                    }
                    else
                    {
                        _applicationMode = AppMode.Cloud;
                    }
                }

                return _applicationMode;
            }
        }

        /// <summary>
        /// Determines whether [is cloud mode].
        /// </summary>
        public static bool IsCloudMode()
        {
            return (ApplicationMode == AppMode.Cloud);
        }

        /// <summary>
        /// Determines whether [is on prem mode].
        /// </summary>
        public static bool IsOnPremMode()
        {
            return (ApplicationMode == AppMode.OnPrem);
        }
    }
}
