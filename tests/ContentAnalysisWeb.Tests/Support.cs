using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Configuration;
using System.Web.Http.Dispatcher;

namespace ContentAnalysisWeb.Tests
{
    internal static class Ports
    {
        /// <summary>Keeps the test's App.config (the recording provider, connection strings) as the configuration: Mono's
        /// System.Web, once touched outside an ASP.NET host, answers it from the machine's web configuration instead.</summary>
        public static void KeepAppConfig()
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var own = system.GetValue(null);
            WebConfigurationManager.GetSection("appSettings");
            system.SetValue(null, own);
        }

        public static int Free()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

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

    /// <summary>Hands Web API's controller search the service's own assemblies: under Mono the search over every loaded
    /// assembly stops at 012's Workflow (System.Activities) types.</summary>
    internal class OwnAssemblies : IAssembliesResolver
    {
        private readonly Assembly[] _assemblies;

        public OwnAssemblies(params Type[] types)
        {
            _assemblies = types.Select(t => t.Assembly).ToArray();
        }

        public ICollection<Assembly> GetAssemblies() => _assemblies;
    }
}
