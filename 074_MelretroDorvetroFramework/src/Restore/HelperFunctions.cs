using System.Collections.Generic;
using Brabefen.Explorer;
using SPNode = Brabefen.SharePoint.SPNode;
using Microsoft.SharePoint.Administration;

namespace Melretro.Dorvetro.Framework.Restore
{
    /// <summary>Small services of the restore: the repository connection, rename tasks and the farm server.</summary>
    public static class HelperFunctions
    {
        /// <summary>The (decrypted) connection string of the management repository for the current restore.</summary>
        public static string RepositoryConnectionString { get; set; }

        /// <summary>Asks the paste to give the source node a new name and title (task keyed by the node's URL).</summary>
        public static void SetRenameNodeOptions(SPNode node, string newName, string newTitle, Dictionary<string, string> taskCollection)
        {
            var source = node as Node;
            if (source == null || string.IsNullOrEmpty(newName))
                return;
            taskCollection[source.DisplayUrl ?? source.Url ?? source.Name] = newName;
            if (!string.IsNullOrEmpty(newTitle) && newTitle != newName)
                taskCollection[(source.DisplayUrl ?? source.Url ?? source.Name) + "#Title"] = newTitle;
        }

        /// <summary>The farm server a restore runs for, by name; null when none is named.</summary>
        public static SPServer GetSPServer(string serverId)
        {
            return string.IsNullOrEmpty(serverId) ? null : new SPServer(serverId);
        }
    }
}
