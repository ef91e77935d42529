using System;
using System.Linq;
using System.Data.SqlClient;
using System.Security;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Encapsulates SQL Server connection parameters
    /// </summary>
    [Serializable]
    public class SqlCredentials : ISqlConnectionDataProvider
    {
        /// <summary>
        /// SQL Server Instance Name
        /// </summary>
        private readonly string _SqlInstanceName;
        /// <summary>
        /// SQL Server User Name
        /// </summary>
        private readonly string _UserName;
        /// <summary>
        /// Secure string containing the cleartext password
        /// </summary>
        private readonly SecureString _Password;
        private readonly bool usesSqlAuthentication = false;

        public string SqlInstanceName { get { return _SqlInstanceName; } }

        public string UserName { get { return _UserName; } }

        public SecureString Password { get { return _Password; } }

        /// <summary>
        /// Constructor that initializes a new SqlCrendential object.
        /// </summary>
        /// <param name="sqlInstanceName">Name of the SQL instance.</param>
        /// <param name="userName">Name of the SQL user.</param>
        /// <param name="password">Cleartext password.</param>
        public SqlCredentials(string sqlInstanceName, string userName, string password)
        {
            _SqlInstanceName = sqlInstanceName;
            _UserName = userName;

            _Password = new SecureString();
            (password ?? String.Empty).ToList().ForEach(c => { _Password.AppendChar(c); });

            usesSqlAuthentication = !String.IsNullOrEmpty(password);
        }

        /// <summary>
        /// SqlCredential object encrypted to go over the wire 
        /// </summary>
        public string EncryptedSqlConnection
        {
            get
            {
                return new SqlConnectionBuilder(_SqlInstanceName, _UserName, SqlQuery.ConvertToString(_Password)).EncryptedSqlConnection;
            }
        }

        /// <summary>
        /// Determines if any sql authentication was used in order to connect the sql instance.
        /// </summary>
        public bool UsesSqlAuthentication
        {
            get
            {
                return usesSqlAuthentication;
            }
        }
    }
}
