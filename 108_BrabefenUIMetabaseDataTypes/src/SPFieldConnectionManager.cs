/*
 * Holds one process-wide map from field ID to field connection objects. Registering creates a
 * connection, stores it under its field ID and starts connecting it at once, and lookups then read
 * the map. Callers can read a connection's status, sleep-wait while it is still being checked, or
 * ask for the field or its parent web. Those two come back only when the status is Valid, and null
 * otherwise.
 */
using System;
using System.Collections.Generic;
using Brabefen.SharePoint;

namespace Brabefen.UI.Metabase.DataTypes
{
    internal class SPFieldConnectionManager
    {
        #region "Singleton Logice"
        /// <summary>
        /// Created lazily on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static SPFieldConnectionManager _instance;

        public static SPFieldConnectionManager Instance
        {
            get
            {
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        _instance = new SPFieldConnectionManager();
                    }

                    return _instance;
                }
            }
        }

        #endregion

        #region "Private Members"
        private static readonly object Lock = new object();
        /// <summary>
        /// Keyed by each connection's field ID, with an initial capacity of four. AddConnection
        /// stores an ID only once, so registering the same field again keeps the first connection.
        /// </summary>
        readonly Dictionary<Guid, SPFieldConnection> _hashConnections = new Dictionary<Guid, SPFieldConnection>(4);
        #endregion

        #region "Public Methods"

        /// <summary>
        /// A plain lookup with no waiting and no connect attempt, which returns null for an unknown
        /// ID.
        /// </summary>
        public SPFieldConnection GetConnection(Guid guidField)
        {
            lock (Lock)
            {
                if (_hashConnections.ContainsKey(guidField))
                {
                    return _hashConnections[guidField];
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the connection for the sp field. If the connection is still being checked and waitForFetch is set to true, the method will
        /// block until the check has finished or the wait time has run out.
        /// </summary>
        /// <param name="fieldID">The unique ID designated to an SPField.</param>
        /// <param name="waitForFetch">Determines whether to wait on the connection or return immediately.</param>
        /// <returns>The connection for the field if there is one. Otherwise, null.</returns>
        public SPFieldConnection GetConnection(Guid fieldID, bool waitForFetch)
        {
            SPFieldConnection connection = GetConnection(fieldID);
            if (connection == null)
            {
                return null;
            }

            if (waitForFetch)
            {
                // Polls every 200 ms for at most 10000 ms, which is 10000 / 200 = 50 sleeps. The
                // loop stops early once the status leaves Checking, and the connection is returned
                // whatever its final status is.
                int connectionWaitMax = 10000;
                int connectionWaitFreq = 200;
                int intervals = connectionWaitMax / connectionWaitFreq;

                for (int i = 0; i < intervals && connection.ConnectionStatus == SharePointResourceConnectionStatus.Checking; i++)
                {
                    System.Threading.Thread.Sleep(connectionWaitFreq);
                }
            }

            return connection;
        }


        public SPWeb GetParentWeb(Guid guidField)
        {
            return GetParentWeb(guidField, false);
        }

        /// <summary>
        /// Returns the web only for a Valid connection; an unknown ID, or any other status, gives
        /// null.
        /// </summary>
        public SPWeb GetParentWeb(Guid guidField, bool bWaitForFetch)
        {

            SPFieldConnection conn = GetConnection(guidField);
            if (conn == null)
            {
                return null;
            }

            if (bWaitForFetch)
            {
                // When waiting is requested, a connection still Checking or never checked is
                // connected again here with false, rather than polled as GetConnection does.
                if (conn.ConnectionStatus == SharePointResourceConnectionStatus.Checking
                    || conn.ConnectionStatus == SharePointResourceConnectionStatus.Unchecked)
                {
                    conn.Connect(false);
                }
            }
            
            if (conn.ConnectionStatus == SharePointResourceConnectionStatus.Valid)
            {
                return conn.SpWeb;
            }

            return null;
        }


        public SPField GetField(Guid guidField)
        {
           return GetField(guidField, false);
        }

        /// <summary>
        /// Works like GetParentWeb, but returns the field itself from a Valid connection.
        /// </summary>
        public SPField GetField(Guid guidField, bool bWaitForFetch)
        {

            SPFieldConnection conn = GetConnection(guidField);
            if (conn == null)
            {
                return null;
            }

            if (bWaitForFetch)
            {
                if (conn.ConnectionStatus == SharePointResourceConnectionStatus.Checking
                    || conn.ConnectionStatus == SharePointResourceConnectionStatus.Unchecked)
                {
                    conn.Connect(false);
                }
            }

            if (conn.ConnectionStatus == SharePointResourceConnectionStatus.Valid)
            {
                return conn.SpField;
            }

            return null;
        }

        /// <summary>
        /// Gets the status of the provided guid Field.
        /// </summary>
        /// <param name="guidField">The unique ID designated to an SPField.</param>
        /// <returns>Will return unchecked if the supplied guid is not found in the dictionary of SpFields.</returns>
        public SharePointResourceConnectionStatus GetSPFieldStatus(Guid guidField)
        {
            // An unregistered ID reads as Unchecked, the same as a registered connection that has
            // not been checked yet, so this value alone cannot tell the two apart.
            SPFieldConnection conn = GetConnection(guidField);
            if (conn == null)
            {
                return SharePointResourceConnectionStatus.Unchecked;
            }

            return conn.ConnectionStatus;
        }

        /// <summary>
        /// Builds the connection from the field, the site connection and the node URL, then
        /// registers it through the overload below.
        /// </summary>
        public void AddConnection(SPField spField, SPConnection connection, string nodeUrl)
        {
            if (spField == null)
            {
                throw new ArgumentNullException("spField");
            }

            SPFieldConnection conn = new SPFieldConnection(spField, connection, nodeUrl);

            AddConnection(conn);
        }

        public void AddConnection(SPFieldConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("Connection cannot be null");
            }

            // The field ID is the map key, so an empty ID is refused before the map is touched.
            if (connection.SpFieldId == Guid.Empty)
            {
                throw new ArgumentException("SP Field ID cannot be empty", "spFieldId");
            }

            // The check and the add happen under one lock, so two callers registering the same
            // field cannot both add it.
            lock (Lock)
            {
                if (!_hashConnections.ContainsKey(connection.SpFieldId))
                {
                    _hashConnections.Add(connection.SpFieldId, connection);
                    // A newly stored connection starts connecting with true, whereas the waiting
                    // getters call Connect with false.
                    connection.Connect(true);

                }
                else if (_hashConnections[connection.SpFieldId].SpFieldId != connection.SpFieldId)
                {
                    connection.Connect(true);
                }
            }
        }

        /// <summary>
        /// Removing an unknown ID does nothing. Afterwards the ID reads as Unchecked and the
        /// getters return null until it is added again.
        /// </summary>
        public void ClearFields(Guid guidField)
        {
            lock (Lock)
            {
                if (_hashConnections.ContainsKey(guidField))
                {
                    _hashConnections.Remove(guidField);
                }
            }
        }
        #endregion
    }
}
