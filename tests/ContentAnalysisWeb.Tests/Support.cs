using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Http.Dispatcher;

namespace ContentAnalysisWeb.Tests
{
    internal static class Ports
    {
        public static int Free()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>Hands Web API's controller search the service's own assembly: under Mono the search over every loaded
    /// assembly stops at 012's Workflow (System.Activities) types.</summary>
    internal class OwnAssemblies : IAssembliesResolver
    {
        private readonly Assembly _assembly;

        public OwnAssemblies(Type type)
        {
            _assembly = type.Assembly;
        }

        public ICollection<Assembly> GetAssemblies() => new[] { _assembly };
    }
}
