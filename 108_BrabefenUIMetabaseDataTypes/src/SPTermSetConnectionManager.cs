/*
 * Holds one process-wide map from term set ID to its connection, so each term set gets at most one
 * stored connection. AddConnection accepts a term set or a connection and rejects null or an empty
 * ID. It stores the connection only if its ID is new, then calls Connect(true). GetTermSet and
 * GetTermSetStatus read the same map, and ClearTermSet removes an entry so the term set can be
 * added and connected again.
 */
using System;
using System.Collections.Generic;
using Brabefen.UI.WinForms.Wizards;
using Brabefen.SharePoint;
using System.Windows.Forms;
using Brabefen.SharePoint.Taxonomy;

namespace Brabefen.UI.Metabase.DataTypes
{
    internal class SPTermSetConnectionManager
    {
        /// <summary>
        /// Keyed by TermSetID; AddConnection keeps keys unique and never stores Guid.Empty.
        /// </summary>
        private Dictionary<Guid, SPTermSetConnection> m_hashConnections = new Dictionary<Guid, SPTermSetConnection>(4);
        /// <summary>
        /// Used as the monitor for every read and write of m_hashConnections.
        /// </summary>
        private static readonly object s_lock = new object();
        private static SPTermSetConnectionManager s_instance = null;
        #region Properties
        /// <summary>
        /// Created on first access; every later access returns the same instance, so all callers
        /// share one map.
        /// </summary>
        public static SPTermSetConnectionManager Instance
        {
            get
            {
                lock (s_lock)
                {
                    if (s_instance == null)
                    {
                        s_instance = new SPTermSetConnectionManager();
                    }

                    return s_instance;
                }
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Returns null rather than throwing when the ID was never added or has been cleared.
        /// </summary>
        public SPTermSetConnection GetConnection(Guid guidTermSet)
        {
            lock (s_lock)
            {
                if (m_hashConnections.ContainsKey(guidTermSet))
                {
                    return m_hashConnections[guidTermSet];
                }
                else
                {
                    return null;
                }
            }
        }

        public SPTermSet GetTermSet(Guid guidTermSet)
        {
            return (GetTermSet(guidTermSet, false));
        }

        /// <summary>
        /// Example: with bWaitForFetch true, an Unchecked connection gets Connect(false) and
        /// returns its TermSet only if its status is then Valid. With bWaitForFetch false, the same
        /// connection returns null.
        /// </summary>
        public SPTermSet GetTermSet(Guid guidTermSet, bool bWaitForFetch)
        {
            SPTermSetConnection sptscServerConnection = GetConnection(guidTermSet);
            if (sptscServerConnection == null)
            {
                return null;
            }

            if (bWaitForFetch)
            {
                if (sptscServerConnection.ConnectionStatus == SharePointResourceConnectionStatus.Checking ||
                    sptscServerConnection.ConnectionStatus == SharePointResourceConnectionStatus.Unchecked)
                {
                    sptscServerConnection.Connect(false);
                }
            }

            if (sptscServerConnection.ConnectionStatus == SharePointResourceConnectionStatus.Valid)
            {
                return sptscServerConnection.TermSet;
            }
            else
            {
                return (null);
            }
        }

        /// <summary>
        /// Unknown IDs report Unchecked, the same value a stored but unchecked connection reports.
        /// </summary>
        public SharePointResourceConnectionStatus GetTermSetStatus(Guid termSetId)
        {
            SPTermSetConnection connection = GetConnection(termSetId);
            if (connection == null)
            {
                return SharePointResourceConnectionStatus.Unchecked;
            }

            return connection.ConnectionStatus;
        }

        public void AddConnection(SPTermSet spTermSet)
        {
            if (spTermSet == null)
            {
                throw new ArgumentNullException("spTermSet");
            }

            SPTermSetConnection sptscServerConnection = new SPTermSetConnection(spTermSet);
            AddConnection(sptscServerConnection);
        }

        public void AddConnection(SPTermSetConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("Connection cannot be null");
            }

            if (connection.TermSetID == Guid.Empty)
            {
                throw new ArgumentException("Term Set ID cannot be empty", "termSetId");
            }

            // Checking and adding inside one lock means two callers adding the same ID store and
            // connect only one connection.
            lock (s_lock)
            {
                // A duplicate ID is ignored: the first connection stays, and the new one is
                // neither stored nor connected.
                if (!m_hashConnections.ContainsKey(connection.TermSetID))
                {
                    m_hashConnections.Add(connection.TermSetID, connection);
                    connection.Connect(true);
                }
            }
        }

        /// <summary>
        /// IDs that are not present are ignored.
        /// </summary>
        public void ClearTermSet(Guid guidTermSetId)
        {
            lock (s_lock)
            {
                if (m_hashConnections.ContainsKey(guidTermSetId))
                {
                    m_hashConnections.Remove(guidTermSetId);
                }
            }
        }
        #endregion
    }
}
