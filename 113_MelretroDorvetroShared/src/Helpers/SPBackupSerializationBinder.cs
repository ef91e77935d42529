/*
 * Maps type names found in serialized data to current types so that older serialized files can
 * still be loaded. Two specific enum names are redirected to Melretro.IO, and other Melretro.IO
 * types load from the named assembly. Everything else has the PBBackupService assembly prefix
 * replaced by PBContentBackup before Type.GetType resolves it. Results are cached in a static
 * thread-safe dictionary under both the original and the rewritten keys.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;

namespace Melretro.Dorvetro.Shared.Helpers
{
    /// <summary>
    /// Helper to load binaries serialized in older SPBackup versions
    /// </summary>
    class SPBackupSerializationBinder : SerializationBinder
    {
        static readonly ConcurrentDictionary<String, Type> typeCache = new ConcurrentDictionary<string, Type>();
        const string oldBackupAssemblyName = "PBBackupService,";
        const string newBackupAssemblyName = "PBContentBackup,";

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName.Equals("Melretro.Dorvetro.Shared.CompressionLevel"))
            {
                typeName = "Melretro.IO.CompressionLevel";
                return Type.GetType(string.Format("{0}, {1}", typeName, "Melretro.IO"));
            }
            if (typeName.Equals("Melretro.Dorvetro.Shared.EncryptionType"))
            {
                typeName = "Melretro.IO.EncryptionType";
                return Type.GetType(string.Format("{0}, {1}", typeName, "Melretro.IO"));
            }
            if (typeName.StartsWith("Melretro.IO"))
            {
                return Assembly.Load(assemblyName.Split(',')[0]).GetType(typeName);
            }


            // The cache key includes the assembly name, so the same type name from different
            // assembly versions is cached separately.
            String typeKey = string.Format("{0}, {1}", typeName, assemblyName);
            Type result;

            //CHECK THE CACHE FIRST

            if (typeCache.TryGetValue(typeKey, out result))
            {
                return result;
            }

            // support backward compatibility of serialized files path:

            if (assemblyName.Contains(oldBackupAssemblyName)) assemblyName = assemblyName.Replace(oldBackupAssemblyName, newBackupAssemblyName);
            if (typeName.Contains(oldBackupAssemblyName)) typeName = typeName.Replace(oldBackupAssemblyName, newBackupAssemblyName);


            //CHECK THE UPDATED ASSEMBLY NAME AND TYPE NAME IN THE CACHE

            String updatedTypeKey = string.Format("{0}, {1}", typeName, assemblyName);
            // This is false when no rewrite happened, in which case a second lookup and a second
            // cache entry would only repeat the first.
            bool checkKeysEquals = !updatedTypeKey.Equals(typeKey);
            if (checkKeysEquals && typeCache.TryGetValue(updatedTypeKey, out result))
            {
                typeCache[typeKey] = result;
                return result;
            }

            //BIND AND CACHE THE RESULT

            result = Type.GetType(updatedTypeKey);
            // Type.GetType returns null when the type cannot be found, and that null is cached
            // too, so later calls for the same key return null without retrying.
            typeCache[typeKey] = result;
            if (checkKeysEquals)
            {
                typeCache[updatedTypeKey] = result;
            }
            return result;
        }
    }
}
