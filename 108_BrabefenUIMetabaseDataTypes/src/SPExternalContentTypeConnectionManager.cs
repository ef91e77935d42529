/*
 * Holds one process-wide registry, created on first use, that maps an external content type's
 * namespace and name to its connection object and matches keys without regard to case.
 * AddConnection checks a connection and stores it only if its key is new. Inside a lock, it then
 * starts the fetch with Connect(true). Readers look the key up afterwards:
 * GetExternalContentTypeStatus reports progress, and GetExternalContentType can call
 * Connect(false) on an unfinished entry and returns the definition only when the status is Valid.
 * ClearTermSet drops an entry, so a later add stores and fetches it afresh.
 */
using Brabefen.SharePoint.BCS;
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen;


namespace Brabefen.UI.Metabase.DataTypes
{
    class SPExternalContentTypeConnectionManager
    {
        #region Public Classes

        /// <summary>
        /// Identifies a particular ECT by it's namespace and name values
        /// </summary>
        public struct Identifier : IEquatable<Identifier>
        {

            /// <summary>
            /// Constructor for Identifier. Initializes the Namespace and Name properties
            /// </summary>
            /// <param name="sNamespace">the ECT's Namespace</param>
            /// <param name="sName">the ECT's Name</param>
            public Identifier(string sNamespace, string sName)
            {
                m_sNamespace = sNamespace;
                m_sName = sName;
            }

            /// <summary>
            /// The ECT's Namespace
            /// </summary>
            public string Namespace { get { return m_sNamespace; } }
            private string m_sNamespace;

            /// <summary>
            /// The ECT's Name
            /// </summary>
            public string Name { get { return m_sName; } }
            private string m_sName;

            #region IEquatable members

            /// <summary>
            /// IEquatable implementation. Shouldn't normally be called directly, but use
            /// the Equals(object) method instead
            /// </summary>
            /// <param name="other">the object to be compared to</param>
            /// <returns>Whether or not this object is equal to the object</returns>
            public bool Equals(Identifier other)
            {
                // A null part matches only a null part, so (null, "Order") never equals ("Sales",
                // "Order"). This first check also means the string comparisons below never meet a
                // null on just one side.
                if (m_sNamespace == null != (other.m_sNamespace == null) ||
                   m_sName == null != (other.m_sName == null))
                    return false;
                return (m_sNamespace == null || m_sNamespace.Equals(other.m_sNamespace, StringComparison.InvariantCultureIgnoreCase)) &&
                       (m_sName == null || m_sName.Equals(other.m_sName, StringComparison.InvariantCultureIgnoreCase));
            }

            /// <summary>
            /// Tests for equality between this object ant another
            /// </summary>
            /// <param name="obj">the object to test against</param>
            /// <returns>Whether or not the provided object is equal to this object</returns>
            public override bool Equals(object obj)
            {
                // Boxed Identifier values are unboxed and compared case-insensitively; any other
                // type, or null, gives false.
                if (!(obj is Identifier))
                    return false;
                return Equals((Identifier)obj);
            }

            /// <summary>
            /// Returns a hash code consistent with the case-insensitive equality
            /// </summary>
            /// <returns>The hash code of this object</returns>
            public override int GetHashCode()
            {
                // Both parts hash with the same ignore-case comparer that Equals uses, so equal
                // keys always hash alike, which the dictionary lookup needs. A null part adds 0.
                int hash = m_sNamespace == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(m_sNamespace);
                return hash ^ (m_sName == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(m_sName));
            }

            #endregion
        }
        #endregion

        #region Public Properties
        
        /// <summary>
        /// The single SPExternalContentTypeConnectionManager instance
        /// </summary>
        public static SPExternalContentTypeConnectionManager Instance
        {
            get
            {
                // Created on the first access and returned unchanged on every later one.
                lock (s_lock)
                {
                    if (s_instance == null)
                        s_instance = new SPExternalContentTypeConnectionManager();
                    return s_instance;
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the SPExternalContentTypeConnection of an External Content Type if the value 
        /// exists  in the hash
        /// </summary>
        /// <param name="identifier">An Identifier struct representing the 
        /// External Content Type object</param>
        /// <returns>A SPExternalContentTypeConnection object. May be null</returns>
        public SPExternalContentTypeConnection GetConnection(Identifier identifier)
        {
            // Returns null only when the key was never added or has been cleared, since
            // AddConnection never stores a null connection.
            lock (s_lock)
            {
                SPExternalContentTypeConnection connection;
                if (m_hash.TryGetValue(identifier, out connection))
                    return connection;
            }
            return null;
        }

        /// <summary>
        /// Gets an SPExternalContentType object from a SPExternalContentTypeConnection object if
        /// a SPExternalContentTypeConnection object for that ECT has already been created. May return
        /// null if the SPExternalContentTypeConnection hasn't been created, is in the checking
        /// state and bWaitForFetch is false, or is not returning a valid ConnectionStatus
        /// </summary>
        /// <param name="identifier">An Identifier struct representing the External Content Type to get</param>
        /// <param name="bWaitForFetch">Whether or not to wait if the SPExternalContentTypeConnection is
        /// still fetching. If this value is false and the ExternalContentType is not available yet,
        /// the method will return null.</param>
        /// <returns>The SPExternalContentType object, or null</returns>
        public SPExternalContentType GetExternalContentType(Identifier identifier, bool bWaitForFetch)
        {
            SPExternalContentTypeConnection connection = GetConnection(identifier);
            if (connection == null)
                return null;
            // Without waiting, an entry still Checking or Unchecked falls through to the status
            // test below and yields null.
            if (bWaitForFetch)
            {
                // Only unfinished entries are connected again, with Connect(false) rather than the
                // Connect(true) that AddConnection used; entries in any other state are left as
                // they are.
                if ((connection.ConnectionStatus == SharePointResourceConnectionStatus.Checking)
                    || (connection.ConnectionStatus == SharePointResourceConnectionStatus.Unchecked))
                    connection.Connect(false);
            }
            // The status is read again after any Connect call. Any status other than Valid, even
            // after waiting, returns null rather than the definition object.
            return (connection.ConnectionStatus == SharePointResourceConnectionStatus.Valid ? connection.ExternalContentType : null);
        }

        /// <summary>
        /// Returns the current status of the speciifed External Content Type.
        /// </summary>
        /// <param name="identifier">An Identifier struct representing the External Content Type to get</param>
        /// <returns>The current status of the specified ECT</returns>
        public SharePointResourceConnectionStatus GetExternalContentTypeStatus(Identifier identifier)
        {
            // An unknown key reports Unchecked, the same as a stored entry whose fetch has not
            // begun, so this result alone can't tell the two apart.
            SPExternalContentTypeConnection connection = GetConnection(identifier);
            if (connection == null)
                return SharePointResourceConnectionStatus.Unchecked;
            return connection.ConnectionStatus;
        }

        /// <summary>
        /// Creates a SPExternalContentTypeConnection object and adds it to the list, or if the
        /// SPExternalContentTypeConnection object already exists, updates the item in the list
        /// </summary>
        /// <param name="externalContentType">The SPExternalContentType object</param>
        public void AddConnection(SPExternalContentType externalContentType)
        {
            // Checked here so the wrapper is never built around null.
            if (externalContentType == null)
                throw new ArgumentNullException("externalContentType");
            SPExternalContentTypeConnection connection =
                new SPExternalContentTypeConnection(externalContentType);
            // If a connection for the same namespace and name already exists, the overload below
            // keeps that one, and this new wrapper is neither stored nor connected.
            AddConnection(connection);
        }

        /// <summary>
        /// Adds the SPExternalContentTypeConnection object to the list and starts connecting it,
        /// unless a connection for that ECT already exists
        /// </summary>
        /// <param name="connection">The SPExternalContentTypeConnection object to add.</param>
        public void AddConnection(SPExternalContentTypeConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("Connection cannot be null");
            }

            // Rejecting null parts here means every stored key has both its namespace and name
            // set.
            if (connection.ECTNamespace == null)
            {
                throw new ArgumentException("External Content Type Namespace cannot be null");
            }

            if (connection.ECTName == null)
            {
                throw new ArgumentException("External Content Type Name cannot be null");
            }

            Identifier identifier = new Identifier(connection.ECTNamespace, connection.ECTName);

            // Testing for the key, adding it and starting the fetch all happen under one lock, so
            // two threads adding the same type can't both pass the check. Without it,
            // Dictionary.Add would throw on the duplicate, and only the first connection is meant
            // to start a fetch.
            lock (s_lock)
            {
                if (!m_hash.ContainsKey(identifier))
                {
                    m_hash.Add(identifier, connection);
                    // The fetch starts only for a newly stored connection and only after it is in
                    // the dictionary, so lookups made meanwhile find it and can read its status.
                    connection.Connect(true);
                }
            }
        }

        /// <summary>
        /// Removes the SPExternalContentTypeConnection from the list. This method removes it
        /// from the list regardless of its status, so be careful using it.
        /// </summary>
        /// <param name="identifier">An Identifier struct representing the 
        /// External Content Type to clear</param>
        public void ClearTermSet(Identifier identifier)
        {
            // A missing key is ignored. A later AddConnection for the same key stores a new
            // connection and starts a new fetch.
            lock (s_lock)
            {
                if (m_hash.ContainsKey(identifier))
                    m_hash.Remove(identifier);
            }
        }
        #endregion

        #region Private Data Members

        private static readonly object s_lock = new object();

        /// <summary>
        /// Dictionary containing the ECT connections. Identifiers
        /// are used as keys
        /// </summary>
        private Dictionary<Identifier, SPExternalContentTypeConnection> m_hash = new Dictionary<Identifier, SPExternalContentTypeConnection>();

        /// <summary>
        /// Filled in by the Instance getter on first use.
        /// </summary>
        private static SPExternalContentTypeConnectionManager s_instance = null;
        #endregion
    }
}
