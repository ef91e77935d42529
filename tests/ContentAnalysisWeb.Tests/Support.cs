using System;
using System.Collections.Generic;
using System.Configuration;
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
