/*
 * Adds two string maps to the member list, so a user can be found by Sid or, when the Sid is
 * empty, by login name. Only users with a non-empty Sid enter the Sid map, and only the first user
 * with a given login name enters the login map. ContainsUser and GetUser choose the map by the
 * same rule.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBUserList
        : InternalPBMemberList
    {
        private readonly Dictionary<String, InternalPBUser> indexedBySid;

        private readonly Dictionary<String, InternalPBUser> indexedByLoginName;

        public void Add(InternalPBUser item)
        {
            base.Add(item);

            if (!String.IsNullOrEmpty(item.Sid)) { this.indexedBySid.Add(item.Sid, item); }
            // Later users with the same login name stay in the list but cannot be reached by
            // login. A repeated non-empty Sid, by contrast, throws ArgumentException.
            if (!this.indexedByLoginName.ContainsKey(item.LoginName)) { this.indexedByLoginName.Add(item.LoginName, item); }
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedBySid.Clear();
            this.indexedByLoginName.Clear();
        }

        public Boolean ContainsUser(String sid, String loginname)
        {
            // An empty sid lets the login name decide; otherwise only the Sid map is checked.
            if (String.IsNullOrEmpty(sid)) { return this.indexedByLoginName.ContainsKey(loginname); }
            return this.indexedBySid.ContainsKey(sid);
        }

        public Boolean Remove(InternalPBUser item)
        {
            if (!String.IsNullOrEmpty(item.Sid) && this.indexedBySid.ContainsKey(item.Sid)) { this.indexedBySid.Remove(item.Sid); }
            // The login entry is removed only if it points to this exact instance. With users A
            // and B both logged in as x, the map holds A, and removing B must leave A findable.
            if (this.indexedByLoginName.ContainsKey(item.LoginName) && Object.ReferenceEquals(this.indexedByLoginName[item.LoginName], item)) { this.indexedByLoginName.Remove(item.LoginName); }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            InternalPBUser user = (InternalPBUser)base.List[index];
            if (user != null)
            {
                String sid = user.Sid;
                if (!String.IsNullOrEmpty(sid)) { this.indexedBySid.Remove(sid); }
                if (this.indexedByLoginName.ContainsKey(user.LoginName) && Object.ReferenceEquals(this.indexedByLoginName[user.LoginName], user)) { this.indexedByLoginName.Remove(user.LoginName); }
                base.RemoveAt(index);
            }
        }

        public InternalPBUser GetUser(String sid, String loginname)
        {
            // Throws KeyNotFoundException when the chosen map lacks the key; calling ContainsUser
            // with the same arguments first avoids this.
            if (String.IsNullOrEmpty(sid)) { return this.indexedByLoginName[loginname]; }
            return this.indexedBySid[sid];
            
        }
        
        internal InternalPBUserList()
        {
            this.indexedBySid = new Dictionary<String, InternalPBUser>();
            this.indexedByLoginName = new Dictionary<String, InternalPBUser>();
        }

        internal InternalPBUserList(Int32 count)
            : base(count)
        {
            this.indexedBySid = new Dictionary<String, InternalPBUser>(count);
            this.indexedByLoginName = new Dictionary<String, InternalPBUser>(count);
        }
    }
}
