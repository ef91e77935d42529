using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cloud.Tests
{
    /// <summary>Starts Azurite's blob service (tests/Cloud.Tests/azurite, installed by `npm ci --prefix tests/Cloud.Tests/azurite`)
    /// on 127.0.0.1 at the given port, with its own temporary folder, and stops it. Linked into Platforms.Tests and WebServices.Tests.</summary>
    public abstract class AzuriteFixture : IDisposable
    {
        readonly Process _node;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));

        protected AzuriteFixture(int port)
        {
            var main = FindMain(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(_dir);
            _node = Process.Start(new ProcessStartInfo("node", $"\"{main}\" --blobHost 127.0.0.1 --blobPort {port} --location \"{_dir}\" --silent --skipApiVersionCheck") { UseShellExecute = false });
            for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) when (DateTime.UtcNow < until && !_node.HasExited) { }
            }
        }

        static string FindMain(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            {
                var p = Path.Combine(d.FullName, "Cloud.Tests", "azurite", "node_modules", "azurite", "dist", "src", "blob", "main.js");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("azurite is not installed: run `npm ci --prefix tests/Cloud.Tests/azurite`");
        }

        public void Dispose()
        {
            try { if (!_node.HasExited) { _node.Kill(); _node.WaitForExit(5000); } } catch (InvalidOperationException) { }
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
