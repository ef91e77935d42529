using System.Diagnostics;
using System.IO;

namespace ContentAnalysisWeb.Tests
{
    /// <summary>README's webhost/webhost.sh (nginx -> fastcgi-mono-server4), run from the repository root.</summary>
    internal static class WebHost
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WebHost).Assembly.Location), "../../../.."));

        public static int Run(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", "webhost/webhost.sh " + arguments) { WorkingDirectory = Root, UseShellExecute = false }))
            {
                process.WaitForExit(60000);
                return process.ExitCode;
            }
        }
    }
}
