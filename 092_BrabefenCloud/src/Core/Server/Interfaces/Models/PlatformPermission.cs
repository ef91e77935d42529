/*
 * A named permission with a string mask, compared as a value. Two permissions are equal when Name
 * and PermissionMask both match, ignoring case under the current culture.
 */
namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    using Brabefen.Cloud.Platform.Schema;


    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class PlatformPermission : IPlatformPermission
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PermissionMask { get; set; }

        public override int GetHashCode()
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Name);
        }

        public override bool Equals(object obj)
        {
            var o = obj as IPlatformPermission;

            if (o == null)
            {
                return false;
            }

            return this.Name.Equals(o.Name, StringComparison.CurrentCultureIgnoreCase) 
                && this.PermissionMask.Equals(o.PermissionMask, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Gives placeholder text for a null permission or a null Name. Otherwise it joins Name and
        /// mask with " | ", so "Edit" and "RW" give "Edit | RW".
        /// </summary>
        public static implicit operator String(PlatformPermission permission)
        {
            if (permission == null)
            {
                return "[PlatformPermission NULL]";
            }
            if (permission.Name == null)
            {
                return "[PlatformPermission.Name NULL]";
            }
            return string.Format("{0} | {1}", permission.Name, permission.PermissionMask);
        }

        public override String ToString()
        {
            // Goes through the implicit string conversion above.
            return this;
        }
    }
}
