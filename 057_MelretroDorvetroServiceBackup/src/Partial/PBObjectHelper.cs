using System;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;


namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal static class PBObjectHelper
    {
        internal static bool IsUserSiteAdmin(PBSite pbSite, String username)
        {
            //The _secondaryContact, etc. have been traditionally based off of login name, so let's stick with that, for the time being.
            if ((!String.IsNullOrEmpty(pbSite.Owner)) && (String.Compare(pbSite.Owner, username, true) == 0))
                return true;
            if ((!String.IsNullOrEmpty(pbSite.SecondaryContact)) && (String.Compare(pbSite.SecondaryContact, username, true) == 0))
                return true;
            if (pbSite.RootWeb != null)
            {
                foreach (String adminLoginName in pbSite.RootWeb.SiteAdmins)
                {
                    if (String.Compare(adminLoginName, username, true) == 0)
                        return true;
                }
            }
            return false;
        }

        internal static bool IsUserWebAdmin(PBWeb pbWeb, String username)
        {
            //_webAdmins will contain a recursive list of people with Manage Permissions on the web.
            foreach (String loginName in pbWeb.SiteAdmins)
            {
                if (String.Compare(loginName, username, true) == 0)
                    return true;
            }
            foreach (String loginName in pbWeb.WebAdmins)
            {
                if (String.Compare(loginName, username, true) == 0)
                    return true;
            }
            return false;
        }
    }
}
