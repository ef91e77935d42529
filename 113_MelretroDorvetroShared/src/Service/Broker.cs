/*
 * Static entry point to the service communication layer. The static constructor reads the
 * soaProvider app setting and falls back to WCF when the setting is missing or cannot be parsed.
 * It loads the matching provider assembly by reflection and caches the instance as the default.
 * Service registration and the overloads without a provider type use that default. The overloads
 * taking a provider type look it up in a cache, loading and adding it on first use. Base addresses
 * are built per provider with tcp or net.tcp schemes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Melretro.Dorvetro.Shared.Service
{
    public static class Broker
    {
        /// <summary>
        /// Default provider, fixed for the life of the process once the static constructor has run.
        /// </summary>
        static readonly ISoaProvider provider;
        static readonly SoaProviderType providerType;
        /// <summary>
        /// Cache of loaded providers keyed by type, seeded with the default.
        /// </summary>
        static readonly Dictionary<SoaProviderType, ISoaProvider> allSoaProviders;

        static Broker()
        {
            allSoaProviders = new Dictionary<SoaProviderType, ISoaProvider>();
            var soaProviderType = SoaProviderType.WCF;
            var soaProviderSetting = ConfigurationManager.AppSettings["soaProvider"];
            if (! string.IsNullOrEmpty(soaProviderSetting))
            {
                try
                {
                    // The parse ignores case, so "wcf" and "Remoting" both work. Text that fails
                    // to parse is swallowed and WCF stays.
                    soaProviderType = (SoaProviderType)Enum.Parse(typeof(SoaProviderType), soaProviderSetting, true);
                }
                catch { }
            }

            provider = LoadSoaProvider(soaProviderType);
            providerType = soaProviderType;
            allSoaProviders.Add(providerType, provider);
        }

        public static SoaProviderType ProviderType
        {
            get { return providerType; }
        }

        public static string GetBaseAddressForProvider(string hostname, int port)
        {
            return GetBaseAddressForProvider(hostname, port, providerType);
        }

        public static string GetBaseAddressForProvider(string hostname, int port, SoaProviderType requestedProvider)
        {
            switch (requestedProvider)
            {
                case SoaProviderType.Remoting:
                    return String.Format("tcp://{0}:{1}", hostname, port);
                case SoaProviderType.WCF:
                    return String.Format("net.tcp://{0}:{1}", hostname, port);
                default:
                    throw new NotSupportedException();
            }
        }

        public static ISoaProvider LoadSoaProvider(SoaProviderType soaProviderType)
        {
            string assemblyFileName;
            string assemblyName;
            string providerName;

            // Each provider type maps to a file name, an assembly name and the full name of the
            // class implementing ISoaProvider.
            switch (soaProviderType)
            {
                case SoaProviderType.Remoting:
                    assemblyFileName = "PBSoa.Remoting.dll";
                    assemblyName = "PBSoa.Remoting";
                    providerName = "Melretro.Dorvetro.Soa.Remoting.RemotingBroker";
                    break;

                case SoaProviderType.WCF:
                    assemblyFileName = "PBSoa.Wcf.dll";
                    assemblyName = "PBSoa.Wcf";
                    providerName = "Melretro.Dorvetro.Soa.Wcf.WcfBroker";
                    break;

                default:
                    throw new NotSupportedException();
            }

            Assembly providerAssembly = null;

            // First tries the provider file next to the entry executable, or next to this assembly in
            // hosts without an entry assembly. Any failure falls through to loading by name.
            try
            {
                var entryLocation = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
                providerAssembly = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(entryLocation), assemblyFileName));
            }
            catch { }

            // The fallback loads by strong name with this assembly's own version, so the provider
            // has to carry the same version and signing key.
            if (providerAssembly == null)
                providerAssembly = Assembly.Load(
                    string.Format("{0}, Version={1}, Culture=neutral, PublicKeyToken=eb0fd07f5b9dca91",
                              assemblyName, Assembly.GetExecutingAssembly().GetName().Version));    // load assembly using assembly version (environment independent)
            
            var noParams = Type.EmptyTypes;
            var providerType = providerAssembly.GetType(providerName);
            // The provider class needs a public parameterless constructor; otherwise
            // GetConstructor returns null and the Invoke call throws.
            var constructor = providerType.GetConstructor(noParams);
            return (ISoaProvider)constructor.Invoke(null);
        }

        public static void RegisterService<T1, T2>(Uri uri)
            where T1 : ServiceBase
            where T2 : IServiceBase
        {
            // Registration always goes to the default provider.
            if (uri == null)
                throw new ArgumentNullException("uri");

            provider.RegisterService<T1, T2>(uri);
        }

        internal static T GetServiceInstance<T>(Uri uri, SoaProviderType soaProviderType) where T : IServiceBase
        {
            return GetServiceInstance<T>(new[] { uri }, soaProviderType);
        }

        internal static T GetServiceInstance<T>(Uri[] uris, SoaProviderType soaProviderType) where T : IServiceBase
        {
            ISoaProvider soaProvider = null;
            // Loads and caches a provider the first time its type is requested; later calls reuse
            // the cached instance.
            if (!allSoaProviders.TryGetValue(soaProviderType, out soaProvider)) 
            {
                soaProvider = LoadSoaProvider(soaProviderType);
                allSoaProviders.Add(soaProviderType, soaProvider);
            }

            return soaProvider.GetServiceInstance<T>(uris);
        }

        internal static T GetServiceInstance<T>(Uri[] uris) where T : IServiceBase
        {
            return provider.GetServiceInstance<T>(uris);
        }

        internal static T GetServiceInstance<T>(Uri[] uris, int connectTimeout) where T : IServiceBase
        {
            return provider.GetServiceInstance<T>(uris, connectTimeout);
        }

        internal static T GetServiceInstance<T>(Uri uri) where T : IServiceBase
        {
            return GetServiceInstance<T>(new[] { uri });
        }

        internal static T GetServiceInstance<T>(Uri uri, int connectTimeout) where T : IServiceBase
        {
            return GetServiceInstance<T>(new[] { uri }, connectTimeout);
        }

        internal static void CleanUpRemoteChannel(IServiceBase service)
        {
            provider.CleanUpRemoteChannel(service);
        }

        /// <summary>
        /// Uses the same cache-or-load lookup as GetServiceInstance, so a provider that is not the
        /// default is loaded here if it is not yet cached.
        /// </summary>
        internal static void CleanUpRemoteChannel(IServiceBase service, SoaProviderType soaProviderType)
        {
            ISoaProvider soaProvider = null;
            if (!allSoaProviders.TryGetValue(soaProviderType, out soaProvider))
            {
                soaProvider = LoadSoaProvider(soaProviderType);
                allSoaProviders.Add(soaProviderType, soaProvider);
            }

            soaProvider.CleanUpRemoteChannel(service);
        }
    }
}
