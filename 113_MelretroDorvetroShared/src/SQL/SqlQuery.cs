using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security;
using Melretro.Dorvetro.Shared.Helpers;
using System.Runtime.InteropServices;
using System.Data;
using Melretro.Dorvetro.Shared.SQL;
namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Encapsulates parameters necessaries in order to execute a sql query DTO (Disposable template)
    /// </summary>
    public sealed class SqlQuery : System.IDisposable
    {
        /// <summary>
        /// Sql Query connection
        /// </summary>
        private readonly SqlConnection _SqlConnection;
        /// <summary>
        /// Sql command to be execute on sql server database
        /// </summary>
        private readonly SqlCommand _SqlCommand;
        /// <summary>
        /// Sql reader containing the data returned by executing the SqlCommand
        /// </summary>
        private readonly SqlDataReader _SqlDataReader;

        /// <summary>
        /// DTO containing parameters necessaries in order to execute a sql query contrasting a sql instance.
        /// </summary>
        /// <param name="sqlCredential">SQL instance to be contrasted</param>
        /// <param name="query">Statement to be executed</param>
        public SqlQuery(ISqlConnectionDataProvider sqlCredential, string query)
        {
            _SqlConnection = SharedHelper.CreateSQLConnection(sqlCredential.EncryptedSqlConnection);

            _SqlCommand = new SqlCommand(query, _SqlConnection);
            _SqlDataReader = _SqlCommand.ExecuteReader();
        }

        /// <summary>
        /// DTO containing parameters necessaries in order to execute a sql query contrasting a sql instance.
        /// </summary>
        /// <param name="sqlConnectionString">connection string of the database to be contrasted</param>
        /// <param name="query">Statement to be executed</param>
        public SqlQuery(string sqlConnectionString, string query)
        {
            _SqlConnection = new SqlConnection(sqlConnectionString);
            try
            {
                _SqlConnection.Open();

                _SqlCommand = new SqlCommand(query, _SqlConnection);
                _SqlDataReader = _SqlCommand.ExecuteReader();
            }
            catch
            {
                DisposeResource(_SqlCommand);
                DisposeResource(_SqlConnection);
                throw;
            }
        }

        /// <summary>
        /// Moves the cursor/reader to the next element inside the results of the query.
        /// </summary>
        /// <returns>True if the cursor was moved to the next element</returns>
        public bool Read()
        {
            return _SqlDataReader.Read();
        }

        /// <summary>
        /// Gets the value of the column
        /// </summary>
        /// <typeparam name="T">result type of the data inside the column</typeparam>
        /// <param name="column">name of the column to retrieve</param>
        /// <returns>value of the column</returns>
        public T GetValue<T>(string column)
        {
            T value = default(T);

            try
            {
                if (!_SqlDataReader.IsDBNull(_SqlDataReader.GetOrdinal(column)))
                {
                    value = (T)_SqlDataReader.GetValue(_SqlDataReader.GetOrdinal(column));
                }
            }
            catch (InvalidCastException ex)
            {
                var sError = string.Format("Column {0} value was not retrieved because the type required is wrong", column);
                Logger.Instance.Warn(sError, ex);
            }
            
            return value;
        }

        /// <summary>
        /// converts securestring to unmanaged reference
        /// </summary>
        internal static string ConvertToString(SecureString password)
        {
            IntPtr unmanagedPassword = IntPtr.Zero;
            try
            {
                unmanagedPassword = Marshal.SecureStringToGlobalAllocUnicode(password);
                return Marshal.PtrToStringUni(unmanagedPassword);
            }
            finally
            {
                if (unmanagedPassword != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPassword);
            }
        }

        /// <summary>
        /// dispose resources used inside this class
        /// </summary>
        public void Dispose()
        {
            DisposeResource(_SqlConnection);
            DisposeResource(_SqlCommand);
            DisposeResource(_SqlDataReader);
        }

        /// <summary>
        /// Gets an element inside the result of the query
        /// </summary>
        /// <param name="i">index</param>
        /// <returns>element at i index</returns>
        public object this[int i]
        {
            get
            {
                return _SqlDataReader[i];
            }
        }

        /// <summary>
        /// dispose the resource if it's not null
        /// </summary>
        private static void DisposeResource(System.IDisposable diposable)
        {
            if (diposable == null)
                return;

            try
            {
                diposable.Dispose();
            }
            catch
            {
                
            }
        }

    }

    /// <summary>
    /// DTO containing relevant information about a SQL Server
    /// </summary>
    [Serializable]
    public class SQLServerInformation
    {
        private string _Cliconfg;
        private readonly string _ServerName;
        private readonly string _SqlVersion;
        private readonly bool _IsCluster;
        private readonly IList<string> _ClusterDrives;

        /// <summary>
        /// Content of the Cliconfg based on the instance, aka, tcp/ip or shared memory
        /// </summary>
        public string Cliconfg
        {
            get { return _Cliconfg; }
            set { _Cliconfg = value; }
        }

        /// <summary>
        /// Name of the sql server
        /// </summary>
        public string ServerName
        {
            get { return _ServerName; }
        }

        /// <summary>
        /// Collection of shared cluster drives
        /// </summary>
        public IList<string> ClusterDrives
        {
            get { return _ClusterDrives; }
        }

        /// <summary>
        /// constructor for the DTO
        /// </summary>
        public SQLServerInformation(string serverName, string sqlVersion, bool isCluster)
        {
            _ServerName = serverName;
            _SqlVersion = sqlVersion;
            _IsCluster = isCluster;
            _ClusterDrives = new List<string>();

            _Cliconfg = null;
        }

        /// <summary>
        /// If this sql server does have cluster limitations (older version than sql 2012)
        /// </summary>
        public bool HasClusterLimitations
        {
            get
            {
                return (_IsCluster && IsSql2008R2OrLower);
            }
        }

        public bool IsSql2008R2OrLower
        {
            get
            {
                if(!string.IsNullOrEmpty(_SqlVersion))
                {
                    int majorVersion;
                    if (!int.TryParse(_SqlVersion.Split('.')[0], out majorVersion))
                        return false;
                    
                    return majorVersion > 10 ? false : true;
                }
                return false;
            }
        }

    }
}
