/*
 * Defines member identity by an immutable numeric identifier, which Equals and the == and !=
 * operators compare alone. A static method named in the KnownType attribute gives the serializer
 * the four concrete subclasses behind the abstract type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
	[KnownType("GetServiceModelKnownTypes")]
    [Serializable]
    public abstract class PBMember : IEquatable<PBMember>
    {
		private readonly int id;

		public int Id
		{
			get 
			{ 
				return this.id; 
			}
		}

        protected PBMember(int id)
        {
			this.id = id;
        }

		/// <summary>
		/// Ignores the runtime type, so a live user and a backup-set group that both have id 5 are
		/// equal.
		/// </summary>
		public bool Equals(PBMember other)
		{
			if (other == null) 
			{ 
				return false; 
			}

			if (id == other.id) 
			{ 
				return true; 
			}

			return false;
		}

        public static bool operator ==(PBMember a, PBMember b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Id == b.Id;
        }

        public static bool operator !=(PBMember a, PBMember b)
        {
            return !(a == b);
        }

		// This KnownTypes method is required for DataContractSerializer
		// serialize and deserialize WCF data contracts because they use
		// abstract types to derive from.
		protected static IEnumerable<Type> GetServiceModelKnownTypes()
		{
			// Each concrete subclass sent through a data contract must appear here to be resolved.
			return new Type[]
			{          
				typeof(BackupSet.BackupSetPBGroup),
				typeof(BackupSet.BackupSetPBUser),
				typeof(Live.LivePBGroup),
				typeof(Live.LivePBUser)
			};
		}
	}
}
