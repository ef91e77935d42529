// Plain stand-in for the management service's console endpoint (IManagementServiceConsole) that the self-service
// recovery pages call through 112's ApplicationModel. A type made at run time implements every operation by calling
// Handle, which runs the operation of the same name below; the stand-in serves no other. It holds no licence: the
// licence status is always "no licence found". Backup operations, their partial backup sets and the backed-up files'
// data are held in memory as they are handed to HoldBackup; content trees as handed to MountContent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;

namespace Melretro.Dorvetro.Service.Management
{
    public abstract class ManagementServiceConsole : ServiceBase
    {
        /// <summary>Runs the stand-in's operation of that name.</summary>
        /// <exception cref="NotSupportedException">The stand-in does not serve the operation.</exception>
        public static object Handle(string name, object[] args)
        {
            MethodInfo operation = typeof(Operations).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (operation == null) throw new NotSupportedException("The management service stand-in does not serve " + name + ".");
            return operation.Invoke(null, args);
        }

        /// <summary>The nodes of the content trees the service holds (from mounted content databases), by id.</summary>
        private static readonly Dictionary<string, SpContentNode> Content = new Dictionary<string, SpContentNode>();

        /// <summary>Holds a content tree: its nodes' children become loadable by the node's id.</summary>
        public static void MountContent(SpContentNode root)
        {
            lock (Content)
            {
                Content[root.Id] = root;
                foreach (SpContentNode child in root.SubNodes) MountContent(child);
            }
        }

        /// <summary>The backup operations the service has recorded, their partial backup sets by backup set guid, and the backed-up files' data by file id.</summary>
        private static readonly List<OperationConfig> BackupOperations = new List<OperationConfig>();
        private static readonly Dictionary<Guid, PartialBackupSet> BackupSets = new Dictionary<Guid, PartialBackupSet>();
        private static readonly Dictionary<Guid, byte[]> FileData = new Dictionary<Guid, byte[]>();

        /// <summary>Records a finished backup operation with its partial backup set (objects as backup sets store them, and its search index) and the data of the files it holds.</summary>
        public static void HoldBackup(OperationConfig operation, PartialBackupSet backupSet, Dictionary<Guid, byte[]> files)
        {
            lock (BackupOperations)
            {
                BackupOperations.Add(operation);
                BackupSets[backupSet.BackupSetGuid] = backupSet;
                foreach (var file in files) FileData[file.Key] = file.Value;
            }
        }

        /// <summary>Whether the operation meets the condition; conditions the stand-in does not know are met.</summary>
        private static bool Meets(OperationConfig operation, SearchCondition condition)
        {
            if (condition is OperationQueuedDateSearchCondition)
            {
                DateTime value = (DateTime)condition.Value;
                return condition.Operator.ToString().StartsWith("Greater") ? operation.QueuedDate >= value : operation.QueuedDate <= value;
            }
            if (condition is RequestTypeSearchCondition) return ((IList<RequestType>)condition.Value).Contains(operation.RequestType);
            if (condition is OperationStatusCodeSearchCondition) return ((IList<OperationStatusCode>)condition.Value).Contains(operation.StatusCode);
            if (condition is RequestFarmIdSearchCondition) return operation.FarmId == (Guid)condition.Value;
            return true;
        }

        /// <summary>The selected file below the object, or null.</summary>
        private static PBSerializedObject SelectedFile(PBSerializedObject item)
        {
            var list = item as BackupSetPBList;
            if (list != null) return SelectedFile(list.RootFolder);
            var folder = item as BackupSetPBFolder;
            if (folder == null) return null;
            foreach (BackupSetPBFile file in folder.Files) if (file.Selected == true) return file;
            foreach (BackupSetPBFolder subFolder in folder.SubFolders)
            {
                PBSerializedObject found = SelectedFile(subFolder);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The operations the self-service pages call.</summary>
        public static class Operations
        {
            /// <summary>The children of the node, from the content the service holds; none for a node it does not hold.</summary>
            public static List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions, Guid farmId)
            {
                SpContentNode node;
                lock (Content) return Content.TryGetValue(loadOptions.Node.Id, out node) ? node.SubNodes.ToList() : new List<SpContentNode>();
            }

            public static List<OperationConfig> SearchOperations(IList<SearchCondition> conditions)
            {
                lock (BackupOperations) return BackupOperations.Where(o => conditions.All(c => Meets(o, c))).ToList();
            }

            public static PartialBackupSetList GetPartialBackupSets(List<Guid> backupSetGuids)
            {
                var result = new PartialBackupSetList();
                lock (BackupOperations)
                    foreach (Guid guid in backupSetGuids.Where(BackupSets.ContainsKey)) result.Add(BackupSets[guid]);
                return result;
            }

            /// <summary>The object as the backup set stores it; null when the set lacks it.</summary>
            public static PBCompressedObject GetPartialBackupSetCompressedObject(Guid backupSetGuid, Guid objectGuid)
            {
                PartialBackupSet backupSet;
                PBCompressedObject compressed;
                lock (BackupOperations)
                    return BackupSets.TryGetValue(backupSetGuid, out backupSet) && backupSet.CompressedBackupSetObjects.TryGetValue(objectGuid, out compressed) ? compressed : null;
            }

            /// <summary>Recovers the file selected in the request's objects from the backup set's data.</summary>
            public static OperationStatusCode GetFileData(PartialRestoreRequestConfig requestConfig, bool createTrackingRecord, out string output, out byte[] fileBytes)
            {
                fileBytes = null;
                PBSerializedObject file = requestConfig.ObjectTrees.Select(SelectedFile).FirstOrDefault(f => f != null);
                lock (BackupOperations)
                    if (file == null || !BackupSets.ContainsKey(requestConfig.RequestBackupSetGuid) || !FileData.TryGetValue(file.Id, out fileBytes))
                    {
                        output = "No selected file of backup set " + requestConfig.RequestBackupSetGuid + " found.";
                        return OperationStatusCode.Failed;
                    }
                output = file.Name + " recovered for " + requestConfig.Username + ".";
                return OperationStatusCode.Succeeded;
            }

            public static LicenseStatus RetrieveLicenseStatus() { return new LicenseStatus { WarningType = LicenseWarningType.NoLicenseFound }; }

            public static ManagementServiceConfig GetManagementServiceConfig() { return ManagementServiceConfig.Instance; }

            /// <summary>The repository is this process's memory: always reachable.</summary>
            public static void TestRepositoryConnection(ManagementServiceConfig serviceConfig) { }

            public static bool GetTelemetryOptIn() { return ManagementServiceConfig.Instance.TelemetryOptIn; }

            public static void SendTelemetryFeature(TelemetryHelper.FeatureName featureName) { Console.WriteLine("Telemetry: {0}", featureName); }
        }

        /// <summary>Makes the type that implements IManagementServiceConsole through Handle.</summary>
        public static Type Emit()
        {
            var module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ManagementServiceConsoleStandIn"), AssemblyBuilderAccess.Run).DefineDynamicModule("ManagementServiceConsoleStandIn");
            var type = module.DefineType("ManagementServiceConsoleStandIn", TypeAttributes.Public, typeof(ManagementServiceConsole), new[] { typeof(IManagementServiceConsole) });
            foreach (var method in typeof(IManagementServiceConsole).GetMethods())
            {
                var parameters = method.GetParameters();
                var body = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    method.ReturnType, parameters.Select(p => p.ParameterType).ToArray());
                var il = body.GetILGenerator();
                var args = il.DeclareLocal(typeof(object[]));
                il.Emit(OpCodes.Ldc_I4, parameters.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                il.Emit(OpCodes.Stloc, args);
                il.Emit(OpCodes.Ldstr, method.Name);
                il.Emit(OpCodes.Ldloc, args);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef) continue;
                    il.Emit(OpCodes.Ldloc, args);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    if (parameters[i].ParameterType.IsValueType) il.Emit(OpCodes.Box, parameters[i].ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, typeof(ManagementServiceConsole).GetMethod("Handle"));
                for (int i = 0; i < parameters.Length; i++)
                {
                    // out and ref arguments come back in the argument array
                    if (!parameters[i].ParameterType.IsByRef) continue;
                    Type element = parameters[i].ParameterType.GetElementType();
                    il.Emit(OpCodes.Ldarg, i + 1);
                    il.Emit(OpCodes.Ldloc, args);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldelem_Ref);
                    il.Emit(OpCodes.Unbox_Any, element);
                    il.Emit(OpCodes.Stobj, element);
                }
                if (method.ReturnType == typeof(void)) il.Emit(OpCodes.Pop);
                else il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(body, method);
            }
            return type.CreateType();
        }
    }
}
