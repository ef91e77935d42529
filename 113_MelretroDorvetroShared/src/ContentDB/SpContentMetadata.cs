/*
 * Holds the server, database and credentials of a SharePoint content database and turns them into
 * SQL Server connection strings. ToConnectionString copies the four values as given, putting empty
 * strings in place of nulls. BuildRepositoryConnectionString adds fixed application name, TCP/IP
 * network library, no pooling and timeout settings. It also chooses between SQL login and Windows
 * integrated security. The built string is kept in RepositoryConnectionString only when a caller
 * sets it.
 */
using System;
using System.Data.SqlClient;
using System.Security;
using System.Text;
using System.Xml.Serialization;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Shared.ContentDB
{
    [Serializable]
    public class SpContentMetadata
    {
        private readonly Guid _id;
        private readonly string _serverName;
        private readonly string _database;
        private readonly string _userName;
        private readonly string _password;

        public SpContentMetadata(Guid id, string serverName, string database, string userName, string password)
        {
            _id = id;
            _serverName = serverName;
            _database = database;
            _userName = userName;
            _password = password;
        }

        public string ToConnectionString()
        {
            var connBuilder = new SqlConnectionStringBuilder();
            // Nulls are replaced with empty strings because the builder's setters reject null.
            connBuilder.DataSource = _serverName ?? string.Empty;
            connBuilder.InitialCatalog = _database ?? string.Empty;
            connBuilder.UserID = _userName ?? string.Empty;
            connBuilder.Password = _password ?? string.Empty;
            return connBuilder.ToString();
        }

        public string ServerName
        {
            get { return _serverName; }
        }

        public string Database
        {
            get { return _database; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public string Password
        {
            get { return _password; }
        }

        public Guid Id
        {
            get { return _id; }
        }

        public string GetSecureRepresentation()
        {
            var stringBuilder = new StringBuilder();
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Creates and build SQL connection string
        /// </summary>
        public string BuildRepositoryConnectionString()
        {
            var connBuilder = new SqlConnectionStringBuilder();
            connBuilder.ApplicationName = "Brabefen SharePoint Management Service";
            connBuilder.NetworkLibrary = "dbmssocn"; // TCP/IP
            // With pooling off, each connection opened with this string is a new physical
            // connection.
            connBuilder.Pooling = false;
            connBuilder.DataSource = ServerName;
            connBuilder.InitialCatalog = Database;
            // ConnectTimeout is in seconds, so 600 allows up to ten minutes to connect.
            connBuilder.ConnectTimeout = 600;
            // SQL login is used only when both the user name and the password contain
            // non-whitespace characters. For example, a user name with a password of spaces falls
            // back to integrated security, and neither credential is written into the string.
            if ((UserName != null) && !(UserName.Trim().Equals(string.Empty)) && (Password != null) && !(Password.Trim().Equals(string.Empty)))
            {
                connBuilder.UserID = UserName;
                connBuilder.Password = Password;
                connBuilder.IntegratedSecurity = false;
            }
            else
            {
                connBuilder.IntegratedSecurity = true;
            }

            return connBuilder.ToString();
        }

        /// <summary>
        /// Property to hold the connection string used by repository. It is not
        /// initialized at first, so it is not going to be returned unless you do set manually.
        /// </summary>
        public string RepositoryConnectionString { get; set; }
    }
}
