/*
 * Process-wide singleton that holds a list of server identifier strings. It never stores two
 * entries that differ only in case, comparing them with the invariant culture. Every read and
 * write locks on the list, and readers get a copy instead of the live list.
 */
using Melretro.Dorvetro.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    internal class ServerIdentifierManager
    {
        private readonly List<string> serverIdentifiers = new List<string>();

        private ServerIdentifierManager()
        {
        }

        internal static ServerIdentifierManager Instance
        {
            get { return instance; }
        }

        public void AddServerIdentifier(string serverIdentifier)
        {
            lock (serverIdentifiers)
            {
                // Adding "SRV1" after "srv1" does nothing, so the first spelling added is the one
                // kept.
                if (!serverIdentifiers.Any(i => i.Equals(serverIdentifier, StringComparison.InvariantCultureIgnoreCase)))
                {
                    Logger.Instance.Debug(string.Format("Adding server identifier {0}", serverIdentifier));
                    serverIdentifiers.Add(serverIdentifier);
                }
            }
        }

        public void RemoveServerIdentifier(string serverIdentifier)
        {
            lock (serverIdentifiers)
            {
                // ToList materializes the matches first; removing items from the list while the
                // lazy Where query is still enumerating it would throw InvalidOperationException.
                IEnumerable<string> existingServerIdentifiers = serverIdentifiers.Where(i => i.Equals(serverIdentifier, StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (existingServerIdentifiers.Any())
                {
                    Logger.Instance.Debug(string.Format("Removing server identifier {0}", serverIdentifier));
                    foreach (string serverIdentifierItem in existingServerIdentifiers)
                    {
                        serverIdentifiers.Remove(serverIdentifierItem);
                    }
                }
            }
        }

        public List<string> GetServerIdentifiers()
        {
            lock (serverIdentifiers)
            {
                // Returns a copy so that callers can enumerate it without holding the lock and
                // without seeing later changes.
                return serverIdentifiers.ToList();
            }
        }

        /// <summary>
        /// The static field initializer runs before any static member is accessed, so Instance
        /// never returns null even though this field is declared after the property.
        /// </summary>
        private static readonly ServerIdentifierManager instance = new ServerIdentifierManager();
    }
}
