/*
 * Serializable base for a group member: an integer id passed to PBMember, a name, a description
 * and a user list that callers fill after construction.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
    [Serializable]
    public abstract class PBGroup : PBMember
    {
        private readonly string description;
        private readonly string name;
        /// <summary>
        /// Only the list reference is readonly; its contents are changed through Users.
        /// </summary>
        private readonly List<PBUser> users = new List<PBUser>();

        public string Name { get { return name; } }
        public string Description { get { return description; } }
        public List<PBUser> Users { get { return users; } }

        protected PBGroup(int id, string name, string description)
            : base(id)
        {
            this.name = name;
            this.description = description;
        }
    }
}
