using System.Reflection;

namespace Brabefen
{
    /// <summary>What the framework knows of the program hosting it.</summary>
    public static class ApplicationData
    {
        /// <summary>The host's main assembly (settings and resources are looked up beside it).</summary>
        public static Assembly MainAssembly { get; set; }

        /// <summary>The folder the program keeps its settings in (under the user's local application data), made when first asked for.</summary>
        public static string ApplicationPath
        {
            get
            {
                string name = MainAssembly == null ? "Brabefen" : MainAssembly.GetName().Name;
                string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Brabefen", name);
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Whether the framework runs inside a web or server process rather than the desktop program.</summary>
        public static bool IsWeb { get; set; }
    }
}
