using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace Backup.Tests
{
    /// <summary>
    /// A copy of PBBackupService.exe with its dependencies in a folder of its own, its settings pointing at
    /// this machine, run with mono as README says.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "pbbackup-" + Guid.NewGuid().ToString("N"));
        internal readonly int Port = FreePort();
        private Process process;

        internal ServiceHost(int managementPort)
        {
            string bin = Path.GetDirectoryName(typeof(ServiceHost).Assembly.Location);
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            XDocument config = XDocument.Load(ConfigFile);
            config.Root.Element("managementServiceInfo").Element("infos").RemoveNodes(); // as built: a run of the service in its bin/ adds its management service there
            foreach (XElement add in config.Root.Element("appSettings").Elements("add"))
            {
                string key = (string)add.Attribute("key");
                if (key == "backupServiceTcpPort") add.SetAttributeValue("value", Port);
                if (key == "managementServiceTcpPort") add.SetAttributeValue("value", managementPort);
                if (key == "debug") add.SetAttributeValue("value", true);
            }
            config.Save(ConfigFile);
        }

        internal string ConfigFile { get { return Path.Combine(Folder, "PBBackupService.exe.config"); } }

        internal Uri Endpoint { get { return new Uri("tcp://127.0.0.1:" + Port); } }

        internal string Setting(string key)
        {
            return XDocument.Load(ConfigFile).Root.Element("appSettings").Elements("add")
                .Where(a => (string)a.Attribute("key") == key).Select(a => (string)a.Attribute("value")).FirstOrDefault();
        }

        /// <summary>Runs one verb to its end and returns the exit code.</summary>
        internal int Run(params string[] args)
        {
            using (Process verb = Start(args))
            {
                Assert(verb.WaitForExit(60000), "PBBackupService " + string.Join(" ", args) + " did not end");
                return verb.ExitCode;
            }
        }

        /// <summary>Starts the service in console mode and waits until it listens.</summary>
        internal void StartConsole()
        {
            process = Start("true");
            WaitFor(() => Listening(Port), 90, "the backup service did not start listening");
        }

        internal static void WaitFor(Func<bool> condition, int seconds, string failure)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(250))
                Assert(DateTime.UtcNow < end, failure);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (process != null)
            {
                if (!process.HasExited)
                {
                    process.StandardInput.WriteLine();
                    if (!process.WaitForExit(30000))
                        process.Kill();
                }
                process.Dispose();
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "PBBackupService.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; }
            }
            catch (SocketException) { return false; }
        }

        private static void Assert(bool condition, string failure)
        {
            if (!condition) throw new TimeoutException(failure);
        }
    }

    /// <summary>
    /// The service's part for a test that runs a provider's operation in this process: the service's settings, and the
    /// provider registered as the service loads it.
    /// </summary>
    internal static class InProcessService
    {
        internal static void UseProvider(Melretro.Dorvetro.Service.Backup.SPProtectionProviderType type, Melretro.Dorvetro.Service.Backup.ISPProtectionProvider provider)
        {
            var server = Melretro.Dorvetro.Service.Backup.BackupServer.Instance;
            if (server.ServiceConfig == null)
            {
                Melretro.Dorvetro.Shared.Logger.Instance.InitializeWithoutAppConfig("Backup.Tests", Path.GetTempPath(), false);
                server.ServiceConfig = new Melretro.Dorvetro.Shared.Service.Backup.BackupServiceConfig();
            }
            var providers = (System.Collections.Generic.IDictionary<Melretro.Dorvetro.Service.Backup.SPProtectionProviderType, Melretro.Dorvetro.Service.Backup.ISPProtectionProvider>)
                typeof(Melretro.Dorvetro.Service.Backup.SPProtectionProviderManager)
                .GetField("providers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            lock (providers)
                if (!providers.ContainsKey(type))
                    providers.Add(type, provider);
        }
    }
}
