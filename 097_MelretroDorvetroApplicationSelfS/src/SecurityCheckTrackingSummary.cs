/*
 * Holds a snapshot of one user's security standing in one site collection: the admin flag, login,
 * site ID and URL, plus empty lists and Guid-keyed dictionaries of Guid lists that other code
 * fills in for libraries, webs, library contents and domain groups. The constructor alone fills
 * SharePoint group memberships by reopening the site collection with elevated privileges under the
 * user's own token. Because the site is opened with that token, ContainsCurrentUser tests the
 * given owner rather than whoever runs the code.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    internal class SecurityCheckTrackingSummary
    {
        /// <summary>
        /// Being private, this keeps callers on the public constructor, which sets every collection
        /// to a new, empty list or dictionary.
        /// </summary>
        private SecurityCheckTrackingSummary()
        {
            
        }

        public SecurityCheckTrackingSummary(SPUser owner, SPSite associatedSite)
        {
            IsSiteAdmin = owner.IsSiteAdmin;
            LoginName = owner.LoginName;
            SiteCollectionId = associatedSite.ID;
            SiteCollectionUrl = associatedSite.Url;
            // The collections are created before the elevated block so the delegate can add group
            // IDs to SharePointGroupMemberships.
            LibrariesUserCanOpen = new List<Guid>();
            LibrariesUserCannotOpen = new Dictionary<Guid, List<Guid>>();
            LibraryContentsBlocked = new Dictionary<Guid, List<Guid>>();
            LibraryContentsExposed = new Dictionary<Guid, List<Guid>>();
            WebsUserCanOpen = new List<Guid>();
            WebsUserCannotOpen = new Dictionary<Guid, List<Guid>>();
            DomainGroupExclusions = new List<string>();
            DomainGroupInclusions = new List<string>();
            SharePointGroupMemberships = new List<int>();

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    // This SPSite is created here, so the using block disposes it once the groups
                    // have been scanned.
                    using (var userInfoSite = new SPSite(associatedSite.ID, owner.UserToken))
                    {
                        foreach (var siteGroup in userInfoSite.RootWeb.SiteGroups)
                        {
                            var group = (SPGroup) siteGroup;
                            // Only groups that contain the owner are recorded, and only by their
                            // numeric ID.
                            if (group.ContainsCurrentUser)
                                SharePointGroupMemberships.Add(group.ID);
                        }
                    }
                });
        }

        public List<string> DomainGroupExclusions { get; private set; }
        public List<string> DomainGroupInclusions { get; private set; }
        public List<int> SharePointGroupMemberships { get; private set; }


        public bool IsSiteAdmin { get; private set; }
        public List<Guid> LibrariesUserCanOpen { get; private set; }
        public Dictionary<Guid, List<Guid>> LibrariesUserCannotOpen { get; private set; }
        public Dictionary<Guid, List<Guid>> LibraryContentsBlocked { get; private set; }
        public Dictionary<Guid, List<Guid>> LibraryContentsExposed { get; private set; }
        public string LoginName { get; private set; }
        public Guid SiteCollectionId { get; private set; }
        public string SiteCollectionUrl { get; private set; }
        public List<Guid> WebsUserCanOpen { get; private set; }
        public Dictionary<Guid, List<Guid>> WebsUserCannotOpen { get; private set; }
    }
}
