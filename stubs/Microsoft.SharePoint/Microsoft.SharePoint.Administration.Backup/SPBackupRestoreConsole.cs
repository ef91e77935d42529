// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration.Backup
{
    /// <summary>Holds the requests; the tree of each is the farm's components as the test or caller sets them in <see cref="FarmRoot"/>.</summary>
    public static class SPBackupRestoreConsole
    {
        private static readonly Dictionary<Guid, SPBackupRestoreConsoleObject> Requests = new Dictionary<Guid, SPBackupRestoreConsoleObject>();

        /// <summary>The farm's component tree that new requests see.</summary>
        public static SPBackupRestoreObject FarmRoot { get; set; } = new SPBackupRestoreObject("Farm", null, null);

        public static SPBackupRestoreConsoleObject CurrentlyRunning { get; private set; }

        public static Guid CreateBackupRestore(SPBackupRestoreSettings settings) { return CreateBackupRestore(settings, false); }

        public static Guid CreateBackupRestore(SPBackupRestoreSettings settings, bool ignoreLock)
        {
            var request = new SPBackupRestoreConsoleObject(settings) { Root = FarmRoot };
            lock (Requests) Requests[request.Id] = request;
            return request.Id;
        }

        public static SPBackupRestoreObject GetRoot(Guid id) { return Get(id).Root; }

        public static SPBackupRestoreObjectCollection FindItems(Guid id, string name)
        {
            var found = new SPBackupRestoreObjectCollection();
            var pending = new Stack<SPBackupRestoreObject>(new[] { Get(id).Root });
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(node.DisplayName, name, StringComparison.OrdinalIgnoreCase)) found.Add(node);
                foreach (var child in node.Children) pending.Push(child);
            }
            return found;
        }

        public static bool SetOnlyBackupRestoreItem(Guid id, SPBackupRestoreObject item) { Get(id).OnlyItem = item; return true; }

        /// <summary>Makes the request the running one; false while another runs.</summary>
        public static bool SetActive(Guid id)
        {
            lock (Requests)
            {
                if (CurrentlyRunning != null && CurrentlyRunning.Id != id) return false;
                CurrentlyRunning = Get(id);
                return true;
            }
        }

        public static bool Abort(Guid id)
        {
            lock (Requests)
            {
                if (CurrentlyRunning != null && CurrentlyRunning.Id == id) CurrentlyRunning = null;
                return Requests.Remove(id);
            }
        }

        private static SPBackupRestoreConsoleObject Get(Guid id)
        {
            lock (Requests)
            {
                SPBackupRestoreConsoleObject request;
                if (!Requests.TryGetValue(id, out request)) throw new SPException("The backup/restore request does not exist.");
                return request;
            }
        }
    }
}
