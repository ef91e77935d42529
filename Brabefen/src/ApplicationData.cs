using System.Reflection;

namespace Brabefen
{
    /// <summary>What the framework knows of the program hosting it.</summary>
    public static class ApplicationData
    {
        /// <summary>The host's main assembly (settings and resources are looked up beside it).</summary>
        public static Assembly MainAssembly { get; set; }

        /// <summary>Whether the framework runs inside a web or server process rather than the desktop program.</summary>
        public static bool IsWeb { get; set; }
    }
}
