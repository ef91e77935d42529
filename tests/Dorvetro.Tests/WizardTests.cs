using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Xunit;

namespace Dorvetro.Tests
{
    /// <summary>
    /// Stand-in for the management service (its program is not in the repository): a type emitted at run time
    /// implements every operation of IManagementServiceConsole by calling Handle, which answers the few the
    /// wizards need and records each call.
    /// </summary>
    public abstract class ManagementStandIn : ServiceBase
    {
        public static readonly List<string> Calls = new List<string>();
        public static readonly Guid FarmId = Guid.NewGuid();
        public static readonly Guid UnknownId = new Guid("0badfa40-0000-4000-8000-000000000042");

        public static object Handle(string name, object[] args, Type returnType)
        {
            var config = args.FirstOrDefault() as RequestConfigBase;
            lock (Calls) Calls.Add(config == null ? name : string.Join("|", name, config.GetType().Name, config.Name, config.RequestBackupSetRoot));
            switch (name)
            {
                case "GetSPConfigurationDatabaseInfo":
                    var info = new SPConfigurationDatabaseInfo("16.0.4351.1000", FarmId);
                    info.AddServer(new LivePBServer(Guid.NewGuid(), "SP1", "SP1", "127.0.0.1", PBServerRole.WebFrontEnd, FarmId));
                    return info;
                case "GetOperation":
                    var trees = new PBSerializedObjectList<LivePBWebApplication>();
                    trees.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://a", "A"));
                    return new PartialBackupOperationConfig(new PartialBackupRequestConfig(trees, PartialBackupType.Full, new DiskStorageOptions(), @"D:\Sets", "admin", RequestSourceType.Console, FarmId), "127.0.0.1", 0);
                case "GetNonRunningBackupServices":
                    // Answers with the farm it was asked about; a farm this service doesn't know fails.
                    if ((Guid)args[0] == UnknownId) throw new InvalidOperationException("Unknown farm.");
                    return new BackupServicesStatus(args[0].ToString(), ServerStatus.None, new Dictionary<Guid, IDictionary<string, ServerStatus>>());
                case "GetOperationChildren":
                    if ((Guid)args[0] == UnknownId) throw new InvalidOperationException("Unknown operation.");
                    return new Dictionary<Guid, OperationToDelete>();
            }
            return returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
        }

        public static Type Emit()
        {
            var module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ManagementStandIn"), AssemblyBuilderAccess.Run).DefineDynamicModule("ManagementStandIn");
            var type = module.DefineType("ManagementServiceStandIn", TypeAttributes.Public, typeof(ManagementStandIn), new[] { typeof(IManagementServiceConsole) });
            foreach (var method in typeof(IManagementServiceConsole).GetMethods())
            {
                var parameters = method.GetParameters();
                var body = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    method.ReturnType, parameters.Select(p => p.ParameterType).ToArray());
                var il = body.GetILGenerator();
                il.Emit(OpCodes.Ldstr, method.Name);
                il.Emit(OpCodes.Ldc_I4, parameters.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef) continue;
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    if (parameters[i].ParameterType.IsValueType) il.Emit(OpCodes.Box, parameters[i].ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Ldtoken, method.ReturnType == typeof(void) ? typeof(object) : method.ReturnType);
                il.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
                il.Emit(OpCodes.Call, typeof(ManagementStandIn).GetMethod("Handle"));
                il.Emit(method.ReturnType == typeof(void) ? OpCodes.Pop : OpCodes.Unbox_Any, method.ReturnType == typeof(void) ? typeof(object) : method.ReturnType);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(body, method);
            }
            return type.CreateType();
        }
    }

    public class ManagementHost : MarshalByRefObject
    {
        /// <summary>Starts the stand-in in the domain, listening on the port.</summary>
        public static ManagementHost PublishIn(AppDomain domain, int port)
        {
            var host = (ManagementHost)domain.CreateInstanceAndUnwrap(typeof(ManagementHost).Assembly.FullName, typeof(ManagementHost).FullName);
            host.Publish(port);
            return host;
        }

        public void Publish(int port)
        {
            typeof(Broker).GetMethod("RegisterService").MakeGenericMethod(ManagementStandIn.Emit(), typeof(IManagementServiceConsole))
                .Invoke(null, new object[] { new Uri(string.Format("tcp://127.0.0.1:{0}/", port)) });
        }

        public string[] Calls() { lock (ManagementStandIn.Calls) return ManagementStandIn.Calls.ToArray(); }
    }

    public class WizardTests
    {
        public WizardTests()
        {
            TestLog.Init();
        }

        [Fact]
        public void WizardsDiscoverBackUpAndRestoreThroughTheManagementService()
        {
            int port = BrokerTests.FreePort();
            var domain = BrokerTests.NewDomain("management-service");
            try
            {
                var host = ManagementHost.PublishIn(domain, port);
                ApplicationModel.Instance.ActiveFarmConnection = new FarmConnection("farm", "127.0.0.1", (uint)port);

                var discover = new ConfigurationWizardModel { CentralAdminServer = "SP1", UserName = "corp\\admin", Password = "pw" };
                discover.GetFarmInformationFromConfigDatabase();
                Assert.Equal(new Version(16, 0, 4351, 1000), discover.FarmVersion);
                Assert.Equal("SP1", discover.FarmServers[0].Name);

                var webApps = new PBSerializedObjectList<LivePBWebApplication>();
                webApps.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://a", "A") { Selected = true });
                var backup = new BackupWizardModel { ObjectTree = webApps, BackupSetName = "weekly", BackupSetLocation = @"D:\Sets", StorageOptions = new DiskStorageOptions(), PartialBackupType = PartialBackupType.Full };
                Assert.Null(backup.SubmitBackup());

                ApplicationModel.Instance.NavigationMode = NavigationMode.Granular;
                var trees = new PBSerializedObjectList<PBSerializedObject>();
                trees.Add(new BackupSetPBWeb(Guid.NewGuid(), null, Guid.NewGuid(), "hr", "HR", "http://a/hr", "/hr", false, new string[0], new string[0], false, false));
                var restore = new RestoreWizardModel { BackupSetGuid = Guid.NewGuid(), BackupSetName = "weekly", BackupSetLocation = @"D:\Sets", ObjectTrees = trees };
                Assert.Null(restore.SubmitRestore());

                var calls = host.Calls();
                Assert.Contains("InitRequestFarmInformationFromConfigDatabase", calls);
                Assert.Contains(@"SubmitRequest|PartialBackupRequestConfig|weekly|D:\Sets", calls);
                Assert.Contains(@"SubmitRequest|PartialRestoreRequestConfig|weekly|D:\Sets", calls);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ContentDatabaseRestoreReachesTheManagementServiceWithoutAnEarlierRestoreModel()
        {
            int port = BrokerTests.FreePort();
            var domain = BrokerTests.NewDomain("management-service");
            try
            {
                var host = ManagementHost.PublishIn(domain, port);
                ApplicationModel.Instance.ActiveFarmConnection = new FarmConnection("farm", "127.0.0.1", (uint)port);

                var metadata = new SpContentMetadata(Guid.NewGuid(), "SQL1", "WSS_Content", "corp\\admin", "pw");
                var restore = new RestoreWizardModel
                {
                    BackupSetName = "weekly",
                    BackupSetLocation = @"D:\Sets",
                    SpContentMetadata = metadata,
                    SpContentTrees = new List<SpContentTree> { new SpContentTree(new SpContentNode("hr", "HR", true, SpContentType.SharePointWeb), 16, metadata.Id) },
                    TargetSpNode = new SpContentNode("team", "Team", false, SpContentType.SharePointSite),
                };
                Assert.Null(restore.SubmitPartialContentDatabaseRestore());

                Assert.Contains("RestoreInformation", host.Calls());
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void FailureToListAnOperationsChildrenReachesTheCaller()
        {
            int port = BrokerTests.FreePort();
            var domain = BrokerTests.NewDomain("management-service");
            try
            {
                ManagementHost.PublishIn(domain, port);
                ApplicationModel.Instance.ActiveFarmConnection = new FarmConnection("farm", "127.0.0.1", (uint)port);

                Assert.Empty(ApplicationModel.Instance.GetOperationChildren(Guid.NewGuid()));
                Assert.ThrowsAny<Exception>(() => ApplicationModel.Instance.GetOperationChildren(ManagementStandIn.UnknownId));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void HeartbeatAsksEachManagementServiceAboutItsOwnFarmAndKeepsTheActiveFarmConnected()
        {
            int port = BrokerTests.FreePort();
            int otherPort = BrokerTests.FreePort();
            var domain = BrokerTests.NewDomain("management-service");
            var otherDomain = BrokerTests.NewDomain("other-management-service");
            try
            {
                ManagementHost.PublishIn(domain, port);
                ManagementHost.PublishIn(otherDomain, otherPort);

                var active = new FarmConnection("active", "127.0.0.1", (uint)port) { ActiveFarm = Guid.NewGuid(), Status = FarmConnectionStatus.Connected };
                var second = new FarmConnection("second", "127.0.0.1", (uint)port) { ActiveFarm = Guid.NewGuid() };
                var failing = new FarmConnection("failing", "127.0.0.1", (uint)otherPort) { ActiveFarm = ManagementStandIn.UnknownId };
                var failingToo = new FarmConnection("failing too", "127.0.0.1", (uint)otherPort) { ActiveFarm = ManagementStandIn.UnknownId };
                ApplicationModel.Instance.FarmConnections = new[] { active, second, failing, failingToo }.ToDictionary(c => c.Id);
                ApplicationModel.Instance.ActiveFarmConnection = active;

                var statuses = ApplicationModel.Instance.UpdateServicesStatus();

                Assert.Equal(new[] { active.ActiveFarm.ToString(), second.ActiveFarm.ToString() }, statuses.Select(s => s.PrimaryServerName));
                Assert.Equal(FarmConnectionStatus.Connected, active.Status);
            }
            finally
            {
                ApplicationModel.Instance.FarmConnections = new Dictionary<Guid, FarmConnection>();
                AppDomain.Unload(domain);
                AppDomain.Unload(otherDomain);
            }
        }
    }
}
