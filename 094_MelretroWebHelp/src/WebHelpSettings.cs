/*
 * Holds read-only help settings loaded from the "settings" section of an INI file in the
 * executable's folder. Each key is read with a separate GetPrivateProfileString call; a missing
 * key becomes an empty string, and every value is trimmed. Application and Version also make up
 * the identifier used for the IPC channel and the single-instance mutex.
 */
using System;
using System.Text;

namespace Melretro.WebHelp
{
    internal sealed class WebHelpSettings
    {
        /// <summary>
        /// This is the default file name, resolved against the executable's folder.
        /// </summary>
        static string iniFile = "WebHelp.ini";

        private string application;
        private string version;

        private string online;

        private string offline;
        private string chmFile;
        private string defaultTopic;

        private WebHelpSettings()
        {
        }

        public string Application { get { return application; } }
        public string Version { get { return version; } }
        public string Online { get { return online; } }
        public string OffLine { get { return offline; } }
        public string ChmFile { get { return chmFile; } }
        public string DefaultTopic { get { return defaultTopic; } }

        public static WebHelpSettings GetSettings()
        {
            return GetSettings(iniFile);
        }

        public static WebHelpSettings GetSettings(string iniFile)
        {
            WebHelpSettings settings = new WebHelpSettings();

            // load settings from the file
            settings.application = GetSetting(iniFile, "Application");
            settings.version = GetSetting(iniFile, "Version");

            settings.offline = GetSetting(iniFile, "Offline");
            settings.online = GetSetting(iniFile, "Online");

            settings.chmFile = GetSetting(iniFile, "ChmFile");
            settings.defaultTopic = GetSetting(iniFile, "DefaultTopic");

            return settings;
        }

        private static string GetSetting(string iniFile, string settingName)
        {
            // The buffer holds 32767 characters; the API cuts longer values to fit.
            StringBuilder settingValue = new StringBuilder(32767);
            string appSettingsFile = Program.GetPathTo(iniFile);

            NativeMethods.GetPrivateProfileString(
                "settings", settingName, string.Empty, settingValue, 32767, appSettingsFile);

            return settingValue.ToString().Trim();
        }
    }
}
