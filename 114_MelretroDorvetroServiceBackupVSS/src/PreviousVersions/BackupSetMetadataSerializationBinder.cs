/*
 * Resolves type names read from serialized 3.0 backup set metadata to the types used now. Two enum
 * names from the Shared namespace are redirected to the Melretro.IO assembly, the old
 * VssBackupSetMetadata name maps to VssBackupSetMetadata30, and all other names go to the base
 * binder.
 */
using Melretro.Dorvetro.Shared.VSS.PreviousVersions;
using System;

namespace Melretro.Dorvetro.Service.Backup.VSS.PreviousVersions
{
    sealed class BackupSetMetadataSerializationBinder : BackupSet30SerializationBinder
    {
        public override Type BindToType(String assemblyName, String typeName)
        {
            // Handle 3.0.x types
            if (typeName.Equals("Melretro.Dorvetro.Shared.CompressionLevel"))
            {
                typeName = "Melretro.IO.CompressionLevel";
                // The assembly name from the stream is ignored here; the type is loaded by its
                // assembly-qualified name in Melretro.IO.
                return Type.GetType(String.Format("{0}, {1}", typeName, "Melretro.IO"));
            }
            else if (typeName.Equals("Melretro.Dorvetro.Shared.EncryptionType"))
            {
                typeName = "Melretro.IO.EncryptionType";
                return Type.GetType(String.Format("{0}, {1}", typeName, "Melretro.IO"));
            }
            else if (typeName.Equals("Melretro.Dorvetro.Service.Backup.VSS.Backup.VssBackupSetMetadata"))
            {
                return typeof(VssBackupSetMetadata30);
            }
            return base.BindToType(assemblyName, typeName);
        }
    }
}
