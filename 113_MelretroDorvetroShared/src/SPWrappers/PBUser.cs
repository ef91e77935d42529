/*
 * Serializable base for a user member with no setters: an id passed to PBMember, a login name, a
 * display name, a security identifier string and flags for site administrator and domain group.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
    [Serializable]
    public abstract class PBUser : PBMember
    {
        private readonly string loginName;
        private readonly string name;
        private readonly string sid;
        private readonly bool isSiteAdmin;
        private readonly bool isDomainGroup;

        public string Sid { get { return sid; } }
        public string LoginName { get { return loginName; } }
        public string Name { get { return name; } }
        public bool IsSiteAdmin { get { return isSiteAdmin; } }
        public bool IsDomainGroup { get { return isDomainGroup; } }

        /// <summary>
        /// Every value is set only here, so a changed user needs a new instance; note the parameter
        /// order is loginName, name, sid.
        /// </summary>
        protected PBUser(int id, string loginName, string name, string sid, bool isSiteAdmin, bool isDomainGroup)
            : base(id)
        {
            this.sid = sid;
            this.loginName = loginName;
            this.name = name;
            this.isSiteAdmin = isSiteAdmin;
            this.isDomainGroup = isDomainGroup;
        }
    }
}
