namespace Brabefen.Website.Browser.InternetExplorer
{
    using Microsoft.Win32;

    /// <summary>
    /// The browser's download and run options, kept per user under HKCU\Software\Brabefen\Website\Browser.
    /// </summary>
    public class WebBrowserSettings
    {
        private const string KeyPath = @"Software\Brabefen\Website\Browser";

        public bool ActiveXEnabled { get; set; } = true;
        public bool BackroundSoundEnabled { get; set; } = true;
        public bool ImagesDownloadEnabled { get; set; } = true;
        public bool JavaEnabled { get; set; } = true;
        public bool ScriptEnabled { get; set; } = true;
        public bool Silent { get; set; }
        public bool VideoEnabled { get; set; } = true;

        public WebBrowserSettings()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key == null)
                    return;
                ActiveXEnabled = Read(key, nameof(ActiveXEnabled), ActiveXEnabled);
                BackroundSoundEnabled = Read(key, nameof(BackroundSoundEnabled), BackroundSoundEnabled);
                ImagesDownloadEnabled = Read(key, nameof(ImagesDownloadEnabled), ImagesDownloadEnabled);
                JavaEnabled = Read(key, nameof(JavaEnabled), JavaEnabled);
                ScriptEnabled = Read(key, nameof(ScriptEnabled), ScriptEnabled);
                Silent = Read(key, nameof(Silent), Silent);
                VideoEnabled = Read(key, nameof(VideoEnabled), VideoEnabled);
            }
        }

        public void Save()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(nameof(ActiveXEnabled), ActiveXEnabled ? 1 : 0);
                key.SetValue(nameof(BackroundSoundEnabled), BackroundSoundEnabled ? 1 : 0);
                key.SetValue(nameof(ImagesDownloadEnabled), ImagesDownloadEnabled ? 1 : 0);
                key.SetValue(nameof(JavaEnabled), JavaEnabled ? 1 : 0);
                key.SetValue(nameof(ScriptEnabled), ScriptEnabled ? 1 : 0);
                key.SetValue(nameof(Silent), Silent ? 1 : 0);
                key.SetValue(nameof(VideoEnabled), VideoEnabled ? 1 : 0);
            }
        }

        private static bool Read(RegistryKey key, string name, bool fallback)
        {
            object value = key.GetValue(name);
            return value is int i ? i != 0 : fallback;
        }
    }
}
