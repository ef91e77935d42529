// Plain stand-in for the management service's console endpoint (IManagementServiceConsole) that the self-service
// recovery pages call through 112's ApplicationModel. A type made at run time implements every operation by calling
// Handle, which runs the operation of the same name below; the stand-in serves no other. It holds no licence: the
// licence status is always "no licence found".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;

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

        /// <summary>The operations the self-service pages call.</summary>
        public static class Operations
        {
            /// <summary>The children of the node, from the content the service holds; none for a node it does not hold.</summary>
            public static List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions, Guid farmId)
            {
                SpContentNode node;
                lock (Content) return Content.TryGetValue(loadOptions.Node.Id, out node) ? node.SubNodes.ToList() : new List<SpContentNode>();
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
                il.Emit(OpCodes.Call, typeof(ManagementServiceConsole).GetMethod("Handle"));
                if (method.ReturnType == typeof(void)) il.Emit(OpCodes.Pop);
                else il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(body, method);
            }
            return type.CreateType();
        }
    }
}
