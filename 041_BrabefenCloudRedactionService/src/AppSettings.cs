using System;
using System.Configuration;

namespace Brabefen.Cloud.RedactionService
{
    public static class AppSettings
    {
        public enum AppMode { Cloud = 1, OnPrem = 2 };

        private static AppMode applicationMode;

        private const string ON_PREM_MODE = "ScmOnPrem";

        /// <summary>
        /// Gets the currently configured Application Mode.
        /// </summary>
        public static AppMode ApplicationMode
        {
            get
            {
                if (applicationMode == 0)
                {
                    string appMode = ConfigurationManager.AppSettings["AppMode"];
                    appMode = ON_PREM_MODE.Equals(appMode) ? "OnPrem" : appMode;

                    applicationMode = AppMode.Cloud;

                    if(Enum.TryParse<AppMode>(appMode, true, out var mode))
                    {
                        applicationMode = mode;
                    }
                    
                    if (Enum.IsDefined(typeof(AppMode), mode.ToString()))
                    {
                        applicationMode = mode;
                    }
                    else
                    {
                        //Cloud is default value if not found or invalid.
                        applicationMode = AppMode.Cloud;
                    }
                }
                return applicationMode;
            }
        }

        /// <summary>
        /// Returns if the application mode is currently Cloud
        /// </summary>
        public static bool IsCloudMode()
        {
            return ApplicationMode == AppMode.Cloud;
        }

        /// <summary>
        /// Returns if the application mode is currently OnPrem
        /// </summary>
        public static bool IsOnPremMode()
        {
            return ApplicationMode == AppMode.OnPrem;
        }
    }
}
