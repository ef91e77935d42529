/*
 * Keeps a SharePoint role definition (permission level) as a serializable, read-only record for
 * backup: id, base permission flags, name, description, order and role type. Unlike the other
 * wrappers here, it does not derive from InternalPBSerializedObject and stores its own integer Id
 * and Name in readonly fields.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBRoleDefinition
    {
        #region Properties
        internal Int32 Id
        {
            get
            {
                return id;
            }
        }
        readonly Int32 id;
               
        internal SPBasePermissions BasePermissions
        {
            get
            {
                return basePermissions;
            }
        }
        readonly SPBasePermissions basePermissions;
               
        internal String Name
        {
            get
            {
                return name;
            }
        }
        readonly String name;
               
        internal String Description
        {
            get
            {
                return description;
            }
        }
        readonly String description;
               
        internal Int32 Order
        {
            get
            {
                return order;
            }
        }
        readonly Int32 order;
               
        internal SPRoleType RoleType
        {
            get
            {
                return roleType;
            }
        }
        readonly SPRoleType roleType;
        #endregion

        internal InternalPBRoleDefinition(UpgradeInternalPBRoleDefinition roleDefinition)
        {
            id = roleDefinition.Id;
            // The value is converted to long and then to the SPBasePermissions flags enum, so its
            // bit pattern becomes the permission set.
            basePermissions = (SPBasePermissions)(long)roleDefinition.BasePermissions;
            name = roleDefinition.Name;
            description = roleDefinition.Description;
            order = roleDefinition.Order;
            // The numeric role type is cast to SPRoleType and must use the same numbers as that
            // enum's members.
            roleType = (SPRoleType)roleDefinition.RoleType;
        }

        internal InternalPBRoleDefinition(SPRoleDefinition roleDefinition)
        {
            id = roleDefinition.Id;
            basePermissions = roleDefinition.BasePermissions;
            name = roleDefinition.Name;
            description = roleDefinition.Description;
            order = roleDefinition.Order;
            // SharePoint exposes the role type as Type; it is stored in roleType so both
            // constructors fill the same field.
            roleType = roleDefinition.Type;
        }
    }
}
