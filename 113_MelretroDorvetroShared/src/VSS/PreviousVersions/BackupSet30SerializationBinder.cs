/*
 * Maps type names found in older serialized backup-set data onto the local 30 classes, so a
 * formatter can read that data into them. BindToType ignores the assembly name and matches the
 * type name as exact text. The generic collection cases spell out fully assembly-qualified
 * argument types, so any difference in that text misses the case. Names not listed go to
 * Type.GetType, which resolves a name with no assembly only against the calling assembly and
 * mscorlib, and returns null when it finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.VSS.PreviousVersions
{
    public class BackupSet30SerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            switch (typeName)
            {
                case "Melretro.Dorvetro.Shared.VSS.VssComponent":
                    return typeof(VssComponent30);
                case "Melretro.Dorvetro.Shared.VSS.VssComponentDependency":
                    return typeof(VssComponentDependency30);
                // A generic type name embeds the assembly identities of its arguments. Each
                // collection shape over the old classes therefore needs its own case, returning
                // the matching collection of 30 classes.
                case
                    "System.Collections.Generic.Dictionary`2[[System.Guid, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089],[System.Collections.Generic.IList`1[[Melretro.Dorvetro.Shared.VSS.VssComponent, PBShared, Version=3.0.0.0, Culture=neutral, PublicKeyToken=eb0fd07f5b9dca91]], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]":
                    return typeof(Dictionary<Guid, IList<VssComponent30>>);
                
                case
                    "System.Collections.Generic.KeyValuePair`2[[System.Guid, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089],[System.Collections.Generic.IList`1[[Melretro.Dorvetro.Shared.VSS.VssComponent, PBShared, Version=3.0.0.0, Culture=neutral, PublicKeyToken=eb0fd07f5b9dca91]], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]":
                    return typeof(KeyValuePair<Guid, IList<VssComponent30>>); 
                
                case
                    "System.Collections.Generic.List`1[[Melretro.Dorvetro.Shared.VSS.VssComponent, PBShared, Version=3.0.0.0, Culture=neutral, PublicKeyToken=eb0fd07f5b9dca91]]":
                    return typeof(List<VssComponent30>);
                
                case
                    "System.Collections.Generic.List`1[[Melretro.Dorvetro.Shared.VSS.VssComponentDependency, PBShared, Version=3.0.0.0, Culture=neutral, PublicKeyToken=eb0fd07f5b9dca91]]":
                    return typeof(List<VssComponentDependency30>);
                default:
                    return Type.GetType(typeName);
            }
        }
    }
}
