// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The change log of the local farm: the in-memory objects log their changes with <see cref="Add{T}"/>, and the
    /// GetChanges of a site, web or list reads them with <see cref="GetChanges"/>. Without a farm nothing is logged.
    /// </summary>
    internal static class SPChangeLog
    {
        /// <summary>Logs the change as made now in the given site, web and list (Guid.Empty for none); e.g.
        /// <c>SPChangeLog.Add(new SPChangeItem { ChangeType = SPChangeType.Add, Id = item.ID, UniqueId = item.UniqueId }, siteId, webId, listId)</c>.</summary>
        internal static T Add<T>(T change, Guid siteId, Guid webId, Guid listId) where T : SPChange
        {
            SPFarm farm = SPFarm.Local;
            if (farm == null) return change;
            lock (farm.ChangeLog)
            {
                change.SiteId = siteId;
                change.InWebId = webId;
                change.InListId = listId;
                change.ChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.ContentDB, Guid.Empty, DateTime.UtcNow, farm.ChangeLog.Count + 1);
                farm.ChangeLog.Add(change);
            }
            return change;
        }

        /// <summary>The changes in the site, web or list with this id that the query asks for: oldest first, at most its FetchLimit.</summary>
        internal static SPChangeCollection GetChanges(SPChangeCollection.CollectionScope scope, Guid scopeId, SPChangeQuery query)
        {
            var changes = new SPChangeCollection { LastChangeToken = query.ChangeTokenStart };
            SPFarm farm = SPFarm.Local;
            if (farm == null) return changes;
            lock (farm.ChangeLog)
            {
                changes.AddRange(farm.ChangeLog.Where(c => query.Matches(c) && (scope == SPChangeCollection.CollectionScope.ContentDB
                    || scopeId == (scope == SPChangeCollection.CollectionScope.Site ? c.SiteId : scope == SPChangeCollection.CollectionScope.Web ? c.InWebId : c.InListId)))
                    .Take(query.FetchLimit));
            }
            if (changes.Count > 0) changes.LastChangeToken = changes[changes.Count - 1].ChangeToken;
            return changes;
        }
    }
}
