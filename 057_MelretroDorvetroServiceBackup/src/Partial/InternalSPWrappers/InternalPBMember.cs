using System;
using System.Linq;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    ///     This is the serialization wrapper for Microsoft.SharePoint.SPMember.
    ///     Only pertinent data is retrieved from the SPMember.
    /// </summary>
    [Serializable]
    internal abstract class InternalPBMember
    {
        private readonly int id;

        internal int Id
        {
            get { return id; }
        }

        public InternalPBMember(UpgradeInternalPBMember member)
        {
            id = member.Id;
        }

        protected InternalPBMember(SPMember member)
        {
            id = member.ID;
        }
    }
}
