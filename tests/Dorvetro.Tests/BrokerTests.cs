using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Soa.Remoting;
using Melretro.IO;
using Xunit;

namespace Dorvetro.Tests
{
    /// <summary>A VSS backup service that lists a folder: only what the broker test calls.</summary>
    public class FolderVssService : ServiceBase, IVssBackupService
    {
        public List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            var names = new List<string>();
            foreach (var file in Directory.GetFiles(backupSetPath)) names.Add(Path.GetFileName(file));
            names.Add(AppDomain.CurrentDomain.FriendlyName);
            return names;
        }

        public IList<VssComponent> GetVssComponents() { throw new NotSupportedException(); }
        public VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests) { throw new NotSupportedException(); }
        public void RegisterSharepointVssWriter(string managementServiceName) { throw new NotSupportedException(); }
        public byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename) { throw new NotSupportedException(); }
        public BackupEscalationInfo IsDiffEscalationRequired(VssBackupSetRequest backupSetRequest, IList<VssComponent> vssComponents) { throw new NotSupportedException(); }
        public bool DefineEscalationStatus(Guid farmId, Dictionary<string, FullBackupSet> escalationMapping, ref IList<VssComponent> components, Dictionary<Guid, StorageOptions> storageOptions) { throw new NotSupportedException(); }
    }

    /// <summary>Runs in the second AppDomain: publishes the service there through the Broker.</summary>
    public class ServerHost : MarshalByRefObject
    {
        public void Publish(int port)
        {
            Broker.RegisterService<FolderVssService, IVssBackupService>(new Uri(string.Format("tcp://127.0.0.1:{0}/", port)));
        }
    }

    /// <summary>Runs in its own AppDomain, where a remoting broker of its own registers its client channel.</summary>
    public class RecheckHost : MarshalByRefObject
    {
        /// <summary>Seconds a lookup of the running service takes while the broker re-checks a failed address that does not answer.</summary>
        public double LookupSecondsDuringRecheck(int silentPort, int servicePort)
        {
            var broker = new RemotingBroker();
            try
            {
                broker.GetServiceInstance<IVssBackupService>(new[] { new Uri(string.Format("tcp://127.0.0.1:{0}/", silentPort)) }, 1);
            }
            catch (BrokerInstanceCreateException)
            {
            }
            MethodInfo recheck = typeof(RemotingBroker).GetMethod("TimerCallback", BindingFlags.Instance | BindingFlags.NonPublic);
            new Thread(() => recheck.Invoke(broker, new object[] { null })) { IsBackground = true }.Start();
            Thread.Sleep(1000);
            Stopwatch watch = Stopwatch.StartNew();
            broker.GetServiceInstance<IVssBackupService>(new[] { new Uri(string.Format("tcp://127.0.0.1:{0}/", servicePort)) });
            return watch.Elapsed.TotalSeconds;
        }
    }

    public class BrokerTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static AppDomain NewDomain(string name)
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
            };
            return AppDomain.CreateDomain(name, null, setup);
        }

        [Fact]
        public void RemotingBrokerPublishesAndReachesServiceInAnotherAppDomain()
        {
            Assert.Equal(SoaProviderType.Remoting, Broker.ProviderType);
            int port = FreePort();
            var domain = NewDomain("vss-server");
            try
            {
                var host = (ServerHost)domain.CreateInstanceAndUnwrap(typeof(ServerHost).Assembly.FullName, typeof(ServerHost).FullName);
                host.Publish(port);

                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "farm.xml"), "<farm/>");

                var proxy = VssBackupServiceBroker.GetProxy(new Uri(string.Format("tcp://127.0.0.1:{0}/", port)));
                var names = proxy.GetFarmConfigFileList(new DiskStorageOptions(), folder);

                Assert.Equal(new[] { "farm.xml", "vss-server" }, names);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>An address that accepts but does not answer has failed: while the broker re-checks it, a lookup of a running service still answers at once.</summary>
        [Fact]
        public void LookupIsNotHeldUpWhileAFailedAddressIsRechecked()
        {
            int port = FreePort();
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var server = NewDomain("vss-server");
            var client = NewDomain("recheck-client");
            try
            {
                ((ServerHost)server.CreateInstanceAndUnwrap(typeof(ServerHost).Assembly.FullName, typeof(ServerHost).FullName)).Publish(port);
                var host = (RecheckHost)client.CreateInstanceAndUnwrap(typeof(RecheckHost).Assembly.FullName, typeof(RecheckHost).FullName);
                Assert.InRange(host.LookupSecondsDuringRecheck(((IPEndPoint)silent.LocalEndpoint).Port, port), 0, 5);
            }
            finally
            {
                silent.Stop();
                AppDomain.Unload(client);
                AppDomain.Unload(server);
            }
        }
    }
}
