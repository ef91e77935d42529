/*
 * Turns a delegation list item into the two users it names, a granter and a recovery user,
 * choosing field names by the site's compatibility level. Equality looks only at the recovery
 * users' login names, lower-cased, so two items with different granters still count as equal.
 */
using System;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public class RecoveryUserListItem : IEquatable<RecoveryUserListItem>
    {
        public RecoveryUserListItem()
        {
        }

        public RecoveryUserListItem(SPListItem delegationItem)
        {
            SPWeb web = delegationItem.ParentList.ParentWeb;

            SPFieldUserValue granter;
            SPFieldUserValue recoveryUser;
            // Level 15 reads the fields whose names end in 2013; any other level reads the
            // unsuffixed pair.
            if (web.Site.CompatibilityLevel == 15)
            {
                granter = new SPFieldUserValue(web, delegationItem["SPbuSelfServiceGranter2013"].ToString());
                recoveryUser = new SPFieldUserValue(web, delegationItem["SPbuSelfServiceUser2013"].ToString());
            }
            else
            {
                granter = new SPFieldUserValue(web, delegationItem["SPbuSelfServiceGranter"].ToString());
                recoveryUser = new SPFieldUserValue(web, delegationItem["SPbuSelfServiceUser"].ToString());
            }

            RecoveryGranter = granter.User;
            RecoveryUser = recoveryUser.User;
        }

        public SPUser RecoveryGranter { get; set; }
        public SPUser RecoveryUser { get; set; }

        public bool Equals(RecoveryUserListItem other)
        {
            bool equals = false;
            if (other != null)
            {
                // Both items must have RecoveryUser set; the parameterless constructor leaves it
                // null, and comparing such an item throws here.
                equals = other.RecoveryUser.LoginName.ToLower() == RecoveryUser.LoginName.ToLower();
            }

            return equals;
        }
    }
}
