/*
 * Collects the content databases found on one database server, grouped by connection.
 * AddSQLInstanceDatabase normalizes each connection string, encrypts it, and uses that text as the
 * key for the database lists and as the value in the instance-to-connection map. The two read-only
 * properties expose both maps.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SQL
{
    [Serializable]
    public class SQLServer
    {
        /// <summary>
        /// Keys are encrypted connection strings. Values list the database names reached through
        /// each one.
        /// </summary>
        private readonly IDictionary<string, IList<string>> m_ContentDBsByInstance;
        private readonly IDictionary<string, string> m_ConnectionsByInstance;
        private readonly string m_Address;

        public IDictionary<string, string> ConnectionsByInstance
        {
            get { return m_ConnectionsByInstance; }
        }

        public IDictionary<string, IList<string>> ContentDBsByConnection
        {
            get { return m_ContentDBsByInstance; }
        }
        
        public SQLServer(string address)
        {
            m_Address = address;
            m_ContentDBsByInstance = new Dictionary<string, IList<string>>();
            m_ConnectionsByInstance = new Dictionary<string, string>();
        }

        public void AddSQLInstanceDatabase(string sqlInstance, string contentDatabase, string sqlConnectionString)
        {
            // Clearing the initial catalog makes connection strings that differ only in their
            // database collapse to one text, so all databases of an instance share one key.
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(sqlConnectionString);
            builder.InitialCatalog = string.Empty;
            sqlConnectionString = builder.ToString();

            var encryptedConnectionString = Encryption.EncryptionHelper.QuickEncrypt(sqlConnectionString);

            IList<string> contentDBs;
            // An instance name is mapped only on the call that creates the list for its connection
            // key.
            if (! m_ContentDBsByInstance.TryGetValue(encryptedConnectionString, out contentDBs))
            {
                contentDBs = new List<string>();
                m_ContentDBsByInstance[encryptedConnectionString] = contentDBs;
                m_ConnectionsByInstance[sqlInstance] = encryptedConnectionString;
            }

            // Duplicate database names are skipped using the list's default, case-sensitive string
            // comparison.
            if (! contentDBs.Contains(contentDatabase))
            {
                contentDBs.Add(contentDatabase);
            }
        }
    }
}
