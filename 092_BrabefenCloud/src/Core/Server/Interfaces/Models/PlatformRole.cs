/*
 * A named role that owns a list of permissions, with at most one permission per name. Permissions
 * are looked up by Name, ignoring case, so "Read" and "READ" count as the same entry; the mask
 * plays no part in the match.
 */
namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Platform.Schema;


    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public class PlatformRole : IPlatformRole
    {
        /// <summary>
        /// Serialized under the element name Permissions. The property below returns this same
        /// list, not a copy, so callers see later changes.
        /// </summary>
        [DataMember(Name = "Permissions")]
        private List<IPlatformPermission> _permissions = new List<IPlatformPermission>();

        [DataMember]
        public string Name { get; set; }

        public IReadOnlyList<IPlatformPermission> Permissions
        {
            get
            {
                return _permissions;
            }
        }

        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        public void AddPermission(IPlatformPermission permission)
        {
            Guard.ArgumentNotNull(permission, "permission");

            var exisitingPermission = _permissions.FirstOrDefault(r => r.Name.Equals(permission.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingPermission == null)
            {
                _permissions.Add(permission);
            }
            else
            {
                // Adding a second permission whose Name matches an existing one throws rather than
                // replacing it.
                throw new System.ArgumentException("PlatformPermission already exists in collection");
            }
        }

        public void RemovePermission(IPlatformPermission permission)
        {
            Guard.ArgumentNotNull(permission, "permission");

            var exisitingPermission = _permissions.FirstOrDefault(r => r.Name.Equals(permission.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingPermission != null)
            {
                // Removes the stored entry found by Name, which may be a different instance from
                // the argument.
                _permissions.Remove(exisitingPermission);
            }
            else
            {
                throw new System.ArgumentException("PlatformPermission does not exist in collection");
            }
        }

        public static implicit operator string(PlatformRole role)
        {
            if (role == null)
            {
                return "[PlatformRole NULL]";
            }
            if (role.Name == null)
            {
                return "[PlatformRole.Name NULL]";
            }
            // Permissions is passed as a single format argument, so the collection is written with
            // its own ToString.
            return string.Format("{0} | {1}", role.Name, role.Permissions);
        }

        public override string ToString()
        {
            return this;
        }
    }
}
