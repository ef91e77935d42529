/*
 * Base for users and groups that can be granted access. Each principal carries an identity (Id,
 * Name, Login, Email), a list of roles and a list of direct permissions. Roles and permissions are
 * each unique by Name, compared without case. Adding a duplicate throws, and so does removing one
 * that is absent. The read-only properties expose the live backing lists, so they reflect later
 * adds and removes.
 */
namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Platform.Schema;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public abstract class PlatformSecurityPrincipal : IPlatformSecurityPrincipal
    {
        [DataMember(Name = "Roles")]
        private List<IPlatformRole> _roles = new List<IPlatformRole>();

        [DataMember(Name = "Permissions")]
        private List<IPlatformPermission> _permissions = new List<IPlatformPermission>();

        /// <summary>
        /// Virtual, so a subclass can override how Id, Name and Login are stored or mapped.
        /// </summary>
        [DataMember]
        public virtual string Id { get; set; }

        /// <summary>
        /// The setter is private, so outside this class only the serializer can set the value, when
        /// it reads a principal back.
        /// </summary>
        [DataMember]
        public virtual bool IsGroup { get; private set; }

        [DataMember]
        [PlatformProperty(Constants.PROPERTY_NAME)]
        public virtual string Name { get; set; }

        [DataMember]
        [PlatformProperty(Constants.PROPERTY_LOGIN)]
        public virtual string Login { get; set; }

        [DataMember]
        [PlatformProperty(Constants.PROPERTY_EMAIL)]
        public string Email { get; set; }

        public IReadOnlyList<IPlatformRole> Roles
        {
            get
            {
                return this._roles;
            }
        }

        public IReadOnlyList<IPlatformPermission> Permissions
        {
            get
            {
                return _permissions;
            }
        }

        public void AddRole(IPlatformRole role)
        {
            Guard.ArgumentNotNull(role, "role");

            // A role counts as present when any stored role has the same Name regardless of case;
            // the roles' permissions are not compared.
            var exisitingRole = _roles.FirstOrDefault(r => r.Name.Equals(role.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingRole == null)
            {
                _roles.Add(role);
            }
            else
            {
                throw new System.ArgumentException("PlatformRole already exists in collection");
            }
        }

        public void RemoveRole(IPlatformRole role)
        {
            Guard.ArgumentNotNull(role, "role");

            var exisitingRole = _roles.FirstOrDefault(r => r.Name.Equals(role.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingRole != null)
            {
                // Removes the stored instance found by Name, not necessarily the one passed in.
                _roles.Remove(exisitingRole);
            }
            else
            {
                throw new System.ArgumentException("PlatformRole does not exist in collection");
            }
        }

        public void AddPermission(IPlatformPermission permission)
        {
            Guard.ArgumentNotNull(permission, "permission");

            // Direct permissions follow the same Name-based uniqueness as roles, kept in a
            // separate list.
            var exisitingPermission = _permissions.FirstOrDefault(r => r.Name.Equals(permission.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingPermission == null)
            {
                _permissions.Add(permission);
            }
            else
            {
                throw new System.ArgumentException("PlatformPermission already exists in collection");
            }
        }

        public void RemovePermission(IPlatformPermission permission)
        {
            Guard.ArgumentNotNull(permission, "permission");

            var exisitingPermission = _permissions.FirstOrDefault(r => r.Name.Equals(permission.Name, System.StringComparison.OrdinalIgnoreCase));
            if (exisitingPermission != null)
            {
                _permissions.Remove(exisitingPermission);
            }
            else
            {
                throw new System.ArgumentException("PlatformPermission does not exist in collection");
            }
        }

        /// <summary>
        /// The hash uses only Name, so Name must be set before a principal goes into a hashed
        /// collection.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        public static implicit operator System.String(PlatformSecurityPrincipal member)
        {
            if (member == null)
            {
                return "[PlatformSecurityPrincipal NULL]";
            }
            if (member.Name == null)
            {
                return "[PlatformSecurityPrincipal.Name NULL]";
            }
            // Converts to just the Name, or to placeholder text when the principal or its Name is
            // null. ToString uses this conversion.
            return member.Name;
        }

        public override string ToString()
        {
            return this;
        }
    }
}
