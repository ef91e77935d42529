using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Storage.Tests
{
    /// <summary>Starts the fake S3 server (s3/server.js over npm s3rver, installed by `npm ci --prefix tests/Storage.Tests/s3`) on 127.0.0.1 and stops it.</summary>
    public sealed class S3rverFixture : IDisposable
    {
        readonly Process _node;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "s3rver-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }

        public S3rverFixture()
        {
            var script = FindScript(AppDomain.CurrentDomain.BaseDirectory);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Directory.CreateDirectory(_dir);
            _node = Process.Start(new ProcessStartInfo("node", $"\"{script}\" {Port} \"{_dir}\"") { UseShellExecute = false });
            for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); return; } }
                catch (SocketException) when (DateTime.UtcNow < until && !_node.HasExited) { }
            }
        }

        static string FindScript(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            {
                var p = Path.Combine(d.FullName, "s3", "node_modules", "s3rver", "package.json");
                if (File.Exists(p)) return Path.Combine(d.FullName, "s3", "server.js");
            }
            throw new FileNotFoundException("s3rver is not installed: run `npm ci --prefix tests/Storage.Tests/s3`");
        }

        public void Dispose()
        {
            try { if (!_node.HasExited) { _node.Kill(); _node.WaitForExit(5000); } } catch (InvalidOperationException) { }
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
