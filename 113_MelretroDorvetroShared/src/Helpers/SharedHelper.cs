/*
 * Static helpers used across the module: they open SQL Server connections and run metadata queries
 * (AlwaysOn primary replica, cluster and replica nodes, differential base LSN, the database name
 * inside MDF or backup files), resolve server names through the SQL client alias registry and DNS,
 * parse and validate SharePoint URLs, serialize objects with BinaryFormatter, and clean up staging
 * folders. Several SQL helpers take a plain connection string and pass it through QuickEncrypt
 * only so that CreateSQLConnection, which decrypts its input, can open it. The server-discovery
 * methods add LivePBServer entries to a list the caller supplies, skipping names already in it.
 * Shared mutable state is limited to the lazily built formatter and the auxPrefix counter.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Xml;
using System.Xml.Serialization;
using Melretro.IO;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Microsoft.Win32;

namespace Melretro.Dorvetro.Shared.Helpers
{
    /// <summary>
    /// The SharedHelper class provides common methods for the module.
    /// </summary>
    public static class SharedHelper
    {
        /// <summary>
        /// Subtracted from the configured heartbeat interval in GetHeartbeatLimitDateTime, so the
        /// cutoff sits one second closer to now than a full interval.
        /// </summary>
        private const int HeartbeatIntervalPadding = 1;

        public const int MaxLenghtPathForMount = 131;

        /// <summary>
        /// Components whose LastFullBackupConfig is null are dropped before grouping. The rest are
        /// keyed by the GUID of the full operation they belong to, so each full backup maps to the
        /// list of its components. A null list throws from LINQ.
        /// </summary>
        public static Dictionary<Guid, List<VssComponent>> GroupComponentsByFull(IList<VssComponent> components)
        {
            return components
                .Where(c => c.LastFullBackupConfig != null)
                .GroupBy(c => c.LastFullBackupConfig.FullOperationGuid)
                .ToDictionary(c => c.Key, c => c.ToList());
        }

        /// <summary>
        /// Validates a site collection url and returns the errors found.
        /// </summary>
        public static bool CheckIfIsValidUrl(string url, out string errors)
        {
            // Every rule is checked even after one fails, so a bad URL can collect several
            // messages. They are appended with no separator. Example: "_a..b." breaks the start
            // rule, the consecutive-period rule and the trailing-period rule, giving three
            // messages and false.
            bool isValid = true;
            // Rejects a URL whose first character is an underscore, a period or a plus sign.
            string startPattern = "^[_.+]";
            string consecutivePeriodsPattern = "[.]{2,}";
            // Matches any single occurrence of one of the listed characters anywhere in the URL.
            string invalidCharactersPattern = "[\"#%&*:<>?\\/{}~|]{1,}";
            StringBuilder errorBuilder = new StringBuilder();

            try
            {
                // A null url makes Regex.Match throw, which the catch below turns into an error
                // message and a false result rather than an exception.
                if (Regex.Match(url, startPattern).Success)
                {
                    errorBuilder.Append(string.Format(Melretro.Dorvetro.Shared.SharedResources.Error_SiteCollectionUrl_Start, url));
                    isValid = false;
                }

                if (Regex.Match(url, invalidCharactersPattern).Success)
                {
                    errorBuilder.Append(string.Format(Melretro.Dorvetro.Shared.SharedResources.Error_SiteCollectionUrl_InvalidCharacter, url));
                    isValid = false;
                }

                if (Regex.Match(url, consecutivePeriodsPattern).Success)
                {
                    errorBuilder.Append(string.Format(Melretro.Dorvetro.Shared.SharedResources.Error_SiteCollectionUrl_ConsecutivePeriods, url));
                    isValid = false;
                }

                if (url.EndsWith("."))
                {
                    errorBuilder.Append(string.Format(Melretro.Dorvetro.Shared.SharedResources.Error_SiteCollectionUrl_EndsWithPeriod, url));
                    isValid = false;
                }
            }
            catch (Exception exc)
            {
                errorBuilder.Append(string.Format(Melretro.Dorvetro.Shared.SharedResources.Error_ExceptionValidatingUrl, exc));
                isValid = false;
            }

            errors = errorBuilder.ToString();
            return isValid;
        }

        /// <summary>
        /// Truncates a string to the given maximum length.
        /// </summary>
        public static string TruncateToMaxLength(string theValue, int maxLength)
        {
            // Null passes through unchanged. A negative maxLength makes Substring throw once the
            // string is non-empty. Example: ("abcdef", 3) returns "abc"; ("ab", 3) returns "ab".
            if (theValue == null)
                return theValue;

            if (theValue.Length > maxLength)
                return theValue.Substring(0, maxLength);

            return theValue;
        }
        

        #region Convert to binary data

        /// <summary>
        /// BinaryFormatter is our standard serializer.
        /// </summary>
        internal static BinaryFormatter BinaryFormatter
        {
            get
            {
                // The formatter is created on the first read and reused after that, with
                // SPBackupSerializationBinder attached so type resolution during deserialization
                // goes through that binder. No lock guards this creation.
                if (_Serializer == null)
                {
                    _Serializer = new BinaryFormatter();
                    _Serializer.Binder = new SPBackupSerializationBinder();
                }

                return _Serializer;
            }
        }
        private static BinaryFormatter _Serializer;


        /// <summary>
        /// Converts an object to binary data.
        /// </summary>
        public static byte[] Convert(object instance)
        {
            using (var stream = new MemoryStream())
            {
                // A fresh formatter is built here with no binder attached; the returned array
                // holds the whole serialized stream.
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(stream, instance);
                stream.Seek(0, SeekOrigin.Begin);
                return stream.ToArray();
                
            }
        }

        /// <summary>
        /// Converts binary data to an object.
        /// </summary>
        public static T Convert<T>(byte[] binaryData)
        {
            using (var stream = new MemoryStream(binaryData))
            { 
                // Delegates to the Stream overload, which attaches SPBackupSerializationBinder.
                // The cast to T throws InvalidCastException if the stored object is of a different
                // type.
                return Convert<T>(stream);
            }
         }

        /// <summary>
        /// Converts binary data to an object.
        /// </summary>
        public static T Convert<T>(byte[] binaryData, BinaryFormatter binaryFormatterWithBinder)
        {
            using (var stream = new MemoryStream(binaryData))
            {
                // The caller chooses the formatter and its binder. The stream is disposed once the
                // object has been read.
                return (T) binaryFormatterWithBinder.Deserialize(stream);
            }
        }

        /// <summary>
        /// Converts binary data to an object.
        /// </summary>
        public static T Convert<T>(Stream _Stream)
        {
            // A new formatter with the binder is built on each call instead of using the shared
            // property. The stream is read from its current position and is not disposed here.
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new SPBackupSerializationBinder();
            return (T)binaryFormatter.Deserialize(_Stream);
        }

        
        #endregion

        #region Convert from Unattached id


        /// <summary>
        /// Converts a database Id for unattached adapter to a regular adapter Id. 
        /// </summary>
        /// <remarks>
        /// Example: 1.0  city becomes  /.0  city
        /// </remarks>
        public static string ConvertDBAdapterIdToUnattachedAdapterId(string id)
        {
            // Only the text after the last period is kept. Example: "a.b.c" splits into three
            // parts and becomes "/.c". Null, empty, or period-free ids come back unchanged.
            if (!string.IsNullOrEmpty(id) && id.Contains('.'))
            {
                string [] components = id.Split('.');
                return string.Format("/.{0}", components[components.Count() - 1]);
            }
            return id;
        }

        #endregion



        /// <summary>
        /// Creates a string that lists web applications.
        /// </summary>
        public static string OutputWebApplications(PBSerializedObjectList<LivePBWebApplication> webApps)
        {
            StringBuilder builder = new StringBuilder();

            // Null and empty lists give the same single line. Otherwise each application
            // contributes its ToString output on its own line.
            if (webApps == null || webApps.Count == 0)
            {
                builder.AppendLine("User does not have access to any web applications, site collections, or sites in this farm");
            }
            else
            {
                foreach (LivePBWebApplication app in webApps)
                {
                    builder.AppendLine(app.ToString());
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Replaces text in a string.
        /// </summary>
        public static string Replace(string original, string pattern, string replacement, StringComparison comparisonType)
        {
            // Works like String.Replace but lets the caller choose the comparison. Example:
            // ("aXbxc", "x", "-", OrdinalIgnoreCase) matches at 1 and 3 and yields "a-b-c". An
            // empty pattern returns the input as is, since matching it would never advance the
            // loop.
            if (original == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(pattern))
            {
                return original;
            }

            int lenPattern = pattern.Length;
            int idxPattern = -1;
            int idxLast = 0;

            StringBuilder result = new StringBuilder();

            while (true)
            {
                idxPattern = original.IndexOf(pattern, idxLast, comparisonType);
                if (idxPattern < 0)
                {
                    // No further match: the tail from idxLast to the end is copied and the loop
                    // ends. This is the only way out of the loop.
                    result.Append(original, idxLast, original.Length - idxLast);
                    break;
                }

                result.Append(original, idxLast, idxPattern - idxLast);
                result.Append(replacement);

                // The search resumes just past the match, so matches never overlap and text that
                // was already replaced is not searched again.
                idxLast = idxPattern + lenPattern;
            }

            return result.ToString();
        }

        


        /// <summary>
        /// Opens the fully qualified UNC path to the specified backup set.
        /// </summary>
        public static void OpenBackupSetDirectory(StorageSession storageSession, IBackupSetInfo backupSetInfo)
        {
            try
            {
                // Only checks that the directory exists through the storage session. Nothing is
                // opened or returned.
                if (!storageSession.DirectoryExists(backupSetInfo))
                {
                    throw new PBException(String.Format(Melretro.Dorvetro.Shared.SharedResources.Exception_CouldNotOpenBackupSetDirectory, backupSetInfo.BackupSetDirectory));
                }
            }
            catch (Exception exc)
            {
                // Every failure, including the PBException thrown just above, is wrapped in a new
                // PBException carrying the same message and the original as inner exception, so
                // callers see one exception type.
                throw new PBException(String.Format(Melretro.Dorvetro.Shared.SharedResources.Exception_CouldNotOpenBackupSetDirectory, backupSetInfo.BackupSetDirectory), exc);
            }
        }

        /// <summary>
        /// Opens the fully qualified UNC path to the specified backup set.
        /// </summary>
        public static void OpenBackupSetDirectory(StorageSession storageSession, string backupSetDirectory)
        {
            try
            {
                // Same check as the IBackupSetInfo overload, but on an explicit directory string.
                if (!storageSession.DirectoryExists(backupSetDirectory))
                {
                    throw new PBException(String.Format(Melretro.Dorvetro.Shared.SharedResources.Exception_CouldNotOpenBackupSetDirectory, backupSetDirectory));

                }
            }
            catch (Exception exc)
            {
                throw new PBException(String.Format(Melretro.Dorvetro.Shared.SharedResources.Exception_CouldNotOpenBackupSetDirectory, backupSetDirectory), exc);
            }
        }

        public static bool PathIsUNC(string filename)
        {
            // True only for a non-null path that starts with two backslashes. A single leading
            // backslash or a drive letter gives false.
            if ((filename != null) && filename.StartsWith(@"\\")) { return true; }
            else { return false; }
        }

        /// <summary>
        /// Returns the SharePoint version based on the version number.
        /// </summary>
        public static SharePointVersion GetSharePointVersion(Version version)
        {
            // A null version is treated as SP2007. Major versions other than 12, 14, 15 and 16,
            // such as 13, fall through to Unknown.
            if (version == null)
                return SharePointVersion.SP2007;
            
            if (version.Major == 12)
                return SharePointVersion.SP2007;
            
            if (version.Major == 14)
                return SharePointVersion.SP2010;
            
            if (version.Major == 15)
                return SharePointVersion.SP2013;

            if (version.Major == 16)
                return SharePointVersion.SP2016;
            
            return SharePointVersion.Unknown;
        }

        /// <summary>
        /// Returns a SqlConnection based on the input parameters.
        /// </summary>
        public static SqlConnection BackupSQLConnection(string server, string dbUserName = null, string dbUserPassword = null, string dbName = null)
        {
            string connectionString = string.Empty;
            // Integrated security is used when either the user name or the password is empty, so a
            // user name without a password still connects as the current Windows identity.
            if(String.IsNullOrEmpty(dbUserName) || String.IsNullOrEmpty(dbUserPassword))
                connectionString = string.Format("Server={0}; Trusted_Connection=True;", server);
            else
                connectionString = string.Format("Server={0}; User Id={1}; Password='{2}';", server, dbUserName, dbUserPassword.Replace("'", "''"));

            if (!string.IsNullOrEmpty(dbName))
            connectionString += string.Format("database={0};", dbName);

            // The connection is opened before it is returned and the caller owns its disposal. A
            // connection failure throws from Open.
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Returns an encrypted SqlConnection based on the input parameters.
        /// </summary>
        public static SqlConnection CreateSQLConnection(string encryptedSqlConnection)
        {
            // The argument must already be encrypted, because it is decrypted here. Callers
            // holding a plain string pass it through QuickEncrypt first.
            var connection = new SqlConnection(Melretro.Dorvetro.Shared.Encryption.EncryptionHelper.QuickDecrypt(encryptedSqlConnection));
            connection.Open();
            return connection; 
        }


        /// <summary>
        /// Resolves the server name or Availability Group Listener name if it is an alias.
        /// </summary>
        internal static string ResolveAlwaysOnAlias(string name)
        {
            // Starts with a non-null sentinel so the loop runs at least once. Each pass follows
            // one alias hop and the loop stops when ResolveSqlAlias returns null, meaning the
            // current name resolves to itself. Example: alias A registered to B, with B resolving
            // to itself, returns B.
            string alias = string.Empty;
            while (alias != null)
            {
                alias = ResolveSqlAlias(name);
                if (alias != null && string.Compare(name, alias, StringComparison.InvariantCultureIgnoreCase) != 0)
                    name = alias;
            }
            return name;
        }

        /// <summary>
        /// Resolves the server name alias.
        /// </summary>
        public static string ResolveAddress(string name)
        {
            // Follows the same alias chain as ResolveAlwaysOnAlias, but returns null when the
            // first lookup finds no different name. This lets callers tell an unresolved name from
            // a resolved one.
            string alias = string.Empty;
            bool resolved = false;
            while (alias != null)
            {
                alias = ResolveSqlAlias(name);
                if (alias != null && string.Compare(name, alias, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    name = alias;
                    resolved = true;
                }
            }

            return (!resolved ? null : name);
        }

        /// <summary>
        /// Gets the name of the node that holds the primary replica.
        /// </summary>
        /// <param name="groupListener">Availability group listener name</param>
        /// <param name="connectionString">A connection string to any database of the topology.</param>
        public static string GetAlwaysOnPrimaryReplica(string groupListener, string connectionString)
        {
            if (string.IsNullOrEmpty(groupListener))
            {
                throw new PBException("Group Listener cannot be null or empty!");
            }

            string primary = null;
            var oldServerName = groupListener;
            // Alias resolution and connection string rewriting happen outside the try below, so
            // failures there, including a null connectionString, reach the caller.
            groupListener = ResolveAlwaysOnAlias(groupListener);
            // Every occurrence of the original listener name in the connection string is replaced
            // with the resolved name. The result is encrypted because CreateSQLConnection decrypts
            // its input.
            connectionString = Melretro.Dorvetro.Shared.Encryption.EncryptionHelper.QuickEncrypt(connectionString.Replace(oldServerName, groupListener));
            Logger.Instance.Verbose(string.Format("Resolving Primary Replica for {0}", oldServerName));
            try
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                using (var connection = CreateSQLConnection(connectionString))
                {
                    string cmd = "select [dns_name], [primary_replica] from [master].[sys].[availability_group_listeners] agl join [master].[sys].[dm_hadr_availability_group_states] dhas on agl.group_id = dhas.group_id";
                    SqlDataReader reader = null;
                    using (var command = new SqlCommand(cmd, connection))
                    {
                        using (reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Listener DNS names are upper-cased so the lookup below is
                                // case-insensitive. A repeated dns_name makes Add throw, which the
                                // catch turns into a null result.
                                string dnsName = reader["dns_name"].ToString().ToUpper();
                                string primaryReplica = reader["primary_replica"].ToString();
                                dict.Add(dnsName, primaryReplica);
                            }
                        }
                    }
                }

                dict.TryGetValue(groupListener.ToUpper(), out primary);
                // The instance part is stripped from the replica name. Example: "NODE1\INST"
                // becomes "NODE1". A name that starts with a backslash has IndexOf equal to 0 and
                // is left as is.
                if (!string.IsNullOrEmpty(primary) && primary.IndexOf("\\") > 0)
                    primary = primary.Substring(0, primary.IndexOf("\\"));
            }
            catch
            {
                // A failed query or a missing listener row only logs, and the method returns null.
                Logger.Instance.Verbose(string.Format(Melretro.Dorvetro.Shared.SharedResources.Warning_Retrieving_Primary_Replica, groupListener));
            }

            return primary;
        }


        /// <summary>
        /// Resolves the server name alias.
        /// </summary>
        public static string ResolveSqlAlias(string sqlAlias)
        {
            if (string.IsNullOrEmpty(sqlAlias))
            {
                throw new PBException("SQL alias cannot be null or empty!");
            }

            // The SQL client alias registry is consulted first. Only when it has no entry is the
            // alias looked up in DNS, and the host name is then cut to its first label and
            // upper-cased.
            string server = SQL.SQLHelper.ReadSqlAliasRegistryKey(@"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo", sqlAlias, true);
            if (string.IsNullOrEmpty(server))
            {
                server = GetComputerNameFromDns(sqlAlias).ToUpper();
            }

            // Returns null when the resolved name equals the input ignoring case.
            // ResolveAlwaysOnAlias and ResolveAddress use this null as their stop signal.
            return string.Compare(sqlAlias, server, StringComparison.OrdinalIgnoreCase) == 0 ? null : server;
        }

        /// <summary>
        /// Get the net bios name of an address if it is a FQDN
        /// </summary>
        public static string GetNetBiosName(string serverName)
        {
            // Only names that DNS reports as fully qualified are cut at the first period. Example:
            // "host.a.b" becomes "host" if DNS returns exactly that host name. Short names and
            // unresolvable names are returned unchanged.
            return !string.IsNullOrEmpty(serverName) && IsFQDN(serverName)
                       ? serverName.Split(new char[] {'.'})[0]
                       : serverName;
        }

        /// <summary>
        /// Checks if a server name is FQDN.
        /// </summary>
        /// <param name="serverName">The server name to evaluate.</param>
        private static bool IsFQDN(string serverName)
        {
            try
            {
                // A name counts as fully qualified only when DNS returns a host name equal to it
                // ignoring case. Any DNS failure gives false.
                return String.Equals(Dns.GetHostEntry(serverName).HostName, serverName, StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Checks if a server name is FQDN or a valid IP.
        /// </summary>
        /// <param name="serverName">The server name to evaluate.</param>
        public static bool IsFQDNorIp(string serverName)
        {
            try
            {
                if (IsFQDN(serverName))
                    return true;

                IPHostEntry iphostentry = Dns.GetHostEntry(serverName);
                // IPv6 link-local addresses are excluded. An IP literal passes only if its text
                // matches one of the addresses DNS returns for it exactly.
                IPAddress[] ipaddresses = iphostentry.AddressList.Where(ip=>!ip.IsIPv6LinkLocal).ToArray();
                foreach (IPAddress ipaddress in ipaddresses)
                {
                    if(String.Equals(ipaddress.ToString(), serverName))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns a base LSN from a SQL db.
        /// </summary>
        /// <returns>Differential base LSN of the database or null if one can not be computed.</returns>
        public static decimal? GetDatabaseDifferentialBaseLsnFromSqlConnection(string sqlConnectionString, string databaseName)
        {

            // The input is encrypted and is decrypted here. When the string names no database,
            // databaseName is used as the initial catalog, so an existing catalog takes priority
            // over the parameter.
            SqlConnectionStringBuilder sqlConectionStringBuilder = new SqlConnectionStringBuilder(Melretro.Dorvetro.Shared.Encryption.EncryptionHelper.QuickDecrypt(sqlConnectionString));
            if (String.IsNullOrEmpty(sqlConectionStringBuilder.InitialCatalog))
            {
                sqlConectionStringBuilder.InitialCatalog = databaseName;
            }

            // An explicitly empty user id is logged along with the whole connection string at
            // Verbose level. Any other case logs only the user id, data source and timeout at
            // Debug level.
            if (sqlConectionStringBuilder.UserID != null && sqlConectionStringBuilder.UserID.Equals(""))
            {
                Logger.Instance.Verbose(String.Format("VSS: LSN: DBName:{0} ConnectionString:{1}", databaseName, sqlConectionStringBuilder.ToString()));
            }
            else
            {
                Logger.Instance.Debug(String.Format("VSS: LSN: DBName:{0} UserId:{1}", databaseName, sqlConectionStringBuilder.UserID));
                Logger.Instance.Debug(String.Format("VSS: LSN: DBName:{0} ServerName:{1}", databaseName, sqlConectionStringBuilder.DataSource));
                Logger.Instance.Debug(String.Format("VSS: LSN: DBName:{0} TimeOut:{1}", databaseName, sqlConectionStringBuilder.ConnectTimeout));
            }
            

            using (DataContext context = new DataContext(sqlConectionStringBuilder.ToString()))
            {
                // MAX over sys.database_files gives one row. It is null when no file has a
                // differential base LSN, and FirstOrDefault also gives null if no row comes back.
                return context.ExecuteQuery<decimal?>("SELECT MAX(differential_base_lsn) FROM sys.database_files").FirstOrDefault();
            } 
           
        }


        /// <summary>
        /// Returns a base LSN from a Windows SQL db.
        /// </summary>
        /// <returns>Differential base LSN of the database or null if one can not be computed.</returns>
        public static decimal? GetDatabaseDifferentialBaseLsn(string serverName, string databaseName)
        {                     
            // Always uses integrated security against the named server and database, unlike the
            // overload above, which takes the credentials from the connection string.
            SqlConnectionStringBuilder sqlConectionStringBuilder = new SqlConnectionStringBuilder();
            sqlConectionStringBuilder.DataSource = serverName;
            sqlConectionStringBuilder.InitialCatalog = databaseName;
            sqlConectionStringBuilder.IntegratedSecurity = true;

            Logger.Instance.Info(String.Format("Looking up differential base LSN for database {0} on server {1}.", databaseName, serverName));

            using (DataContext context = new DataContext(sqlConectionStringBuilder.ToString()))
            {
                return context.ExecuteQuery<decimal?>("SELECT MAX(differential_base_lsn) FROM sys.database_files").FirstOrDefault();
            }
        }

       


        

        /// <summary>
        /// Gets the effective component status of a list of components.
        /// </summary>
        public static OperationStatusCode GetEffectiveOperationStatus(IList<OperationStatusCode> statusCodes)
        {
            // With a single status that status is returned as is. Otherwise the checks below apply
            // in priority order: any Processing, then any Queued, then unanimous Canceled, Error
            // or Success. A mix that holds at least one Success or SuccessWithWarning gives
            // SuccessWithWarning, and any other mix gives Error. An empty list returns Canceled
            // because All is true on an empty sequence.
            if (statusCodes.Count == 1)
            {
                return statusCodes[0];
            }

            if (statusCodes.Any(sc => sc == OperationStatusCode.Processing))
            {
                return OperationStatusCode.Processing;
            }

            if (statusCodes.Any(sc => sc == OperationStatusCode.Queued))
            {
                return OperationStatusCode.Queued;
            }

            if (statusCodes.All(sc => sc == OperationStatusCode.Canceled))
            {
                return OperationStatusCode.Canceled;
            }

            if (statusCodes.All(sc => sc == OperationStatusCode.Error))
            {
                return OperationStatusCode.Error;
            }

            if (statusCodes.All(sc => sc == OperationStatusCode.Success))
            {
                return OperationStatusCode.Success;
            }

            if (statusCodes.Any(sc => sc == OperationStatusCode.SuccessWithWarning || sc == OperationStatusCode.Success))
            {
                return OperationStatusCode.SuccessWithWarning;
            }

            return OperationStatusCode.Error;
        }

        /// <summary>
        /// Gets all the AlwaysOn Nodes.
        /// </summary>
        public static void AddReplicaNodes(string sqlConnectionString, LivePBServer server, PBSerializedObjectList<LivePBServer> pbServers)
        {
            // Nothing is done without a connection string or a target list. The plain string is
            // encrypted below because CreateSQLConnection decrypts it.
            if (string.IsNullOrEmpty(sqlConnectionString) || pbServers == null)
                return;

            try
            {
                using (var connection = CreateSQLConnection(Melretro.Dorvetro.Shared.Encryption.EncryptionHelper.QuickEncrypt(sqlConnectionString)))
                {
                    using (
                        SqlCommand command = new SqlCommand(
                            "select [node_name] from [master].[sys].[dm_hadr_availability_replica_cluster_nodes]",
                            connection))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string nodeName = reader["node_name"].ToString();
                                var replica = pbServers.FirstOrDefault(s => s.Name.Equals(nodeName, StringComparison.InvariantCultureIgnoreCase)) as LivePBServer;
                                // An already known node only has its IsAlwaysOnNode flag
                                // recalculated, and only when the primary replica is known. The
                                // flag becomes true for the primary and false for the other nodes.
                                if (replica != null && !string.IsNullOrEmpty(server.PrimaryReplica))
                                {
                                    replica.IsAlwaysOnNode = server.PrimaryReplica.Equals(replica.Name,
                                        StringComparison.InvariantCultureIgnoreCase);
                                }
                                else if (replica == null)
                                {
                                    // Unknown nodes become new servers that copy the AlwaysOn
                                    // server's role, farm and service instances.
                                    LivePBServer pbAlwaysOnNode = CreateReplicaNode(server, nodeName, server.FarmId);
                                    if (pbAlwaysOnNode != null)
                                        pbServers.Add(pbAlwaysOnNode);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as missing HADR views on a server without AlwaysOn, is logged
                // at Debug level and swallowed, so the list keeps whatever was added before the
                // error.
                Logger.Instance.Debug(string.Format("Could not retrieve the AlawaysOn Nodes for the server {0}", server.Name), e);
            }
        }

        /// <summary>
        /// Checks whether if the database is clustered or not. Adds the nodes of the cluster as database servers
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="serverId">LivePBServer id</param>
        /// <param name="pbServers">List of LivePBServers where the nodes are gonna also be added</param>
        public static void CheckIfDBIsClusteredAndAddNodes(string connectionString, Guid serverId, PBSerializedObjectList<LivePBServer> pbServers, AuthToken impersonationCredentials)
        {
            try
            {
                LivePBServer virtualServer = null;
                // AlwaysOn servers are skipped here because AddReplicaNodes handles their nodes.
                // This connection string is used as plain text, unlike the AlwaysOn helpers.
                if (pbServers != null && pbServers.ContainsKey(serverId))
                {
                    virtualServer = pbServers[serverId];
                    if (virtualServer.IsSQLAlwaysOn)
                        return;
                }
                
                if (!string.IsNullOrEmpty(connectionString))
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();
                        using (
                            SqlCommand command = new SqlCommand(
                                "select SERVERPROPERTY('ComputerNamePhysicalNetBIOS') as PhysicalName, SERVERPROPERTY('IsClustered') as IsClustered",
                                connection))
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string physicalName = reader["PhysicalName"].ToString();
                                    // SERVERPROPERTY returns a boxed int here. A NULL value makes
                                    // the cast throw, and the catch below wraps it.
                                    bool isClustered = ((int) reader["IsClustered"] == 1);

                                    if (virtualServer != null)
                                    {
                                        // Only the first DNS label of the server address is
                                        // compared with the physical NetBIOS name. A mismatch
                                        // means the name the farm uses is not the machine SQL runs
                                        // on, so cluster nodes are looked up even when IsClustered
                                        // is 0.
                                        string serverName = virtualServer.Address.Split('.')[0];
                                        if (isClustered || !physicalName.Equals(serverName, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            Logger.Instance.Debug(
                                                string.Format(
                                                    "ServerName = {0}, PhysicalName = {1}, IsClustered = {2}",
                                                    serverName, physicalName, isClustered.ToString()));


                                            bool clusterAdded = false;
                                            // Cluster nodes are looked up only when the physical
                                            // machine is not already in the list, which avoids
                                            // repeating the remote registry reads.
                                            if (!pbServers.Any(s => (s.Name.Equals(physicalName, StringComparison.InvariantCultureIgnoreCase))))
                                            {
                                                clusterAdded = AddClusterNodes(virtualServer, physicalName, pbServers, impersonationCredentials);
                                            }

                                            if (isClustered || clusterAdded)
                                                virtualServer.IsVirtualServer = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure, including ones from AddClusterNodes, comes back as a PBException
                // carrying the original message.
                throw new PBException(
                    string.Format("Could not check if DB is clustered because of: {0}",
                    exc.Message), exc);
            }
        }

        /// <summary>
        /// Creates a pbserver object for a Server that is a Replica of a AlwaysOn Group.
        /// </summary>
        private static LivePBServer CreateReplicaNode(LivePBServer alwaysOnServer, string nodeName, Guid farmId)
        {
            if (alwaysOnServer == null || string.IsNullOrEmpty(nodeName))
                return null;

            // A fresh id is generated and the node name fills all three name arguments. The
            // service instances of the AlwaysOn server are added to the new server's collection
            // one by one.
            LivePBServer server = new LivePBServer(Guid.NewGuid(), nodeName, nodeName, nodeName, alwaysOnServer.Role,
                                               farmId);
            foreach (LivePBServiceInstance serviceInstance in alwaysOnServer.ServiceInstances)
            {
                server.ServiceInstances.Add(serviceInstance);
            }

            server.IsDatabaseServer = true;
            server.IsAlwaysOnNode = true;
            Logger.Instance.Debug(
                string.Format("New Replica was created {0} for AlwaysOn Server {1}", nodeName,
                              alwaysOnServer.Name));
            return server;
        }

        /// <summary>
        /// Retrieves the cluster nodes of the machine that the application server is sitting on.
        /// </summary>
        public static bool AddClusterNodes(LivePBServer virtualServer, string physicalMachine, PBSerializedObjectList<LivePBServer> pbServers, AuthToken impersonationCredentials)
        {
            bool retVal = false;
            if (virtualServer != null && !string.IsNullOrEmpty(physicalMachine))
            {
                WindowsImpersonationContext impersonationContext = null;
                // Impersonation starts before the try, so a failure to obtain the identity reaches
                // the caller unwrapped and nothing needs undoing.
                if (impersonationCredentials != null)
                {
                    WindowsIdentity wi = AuthenticationHelper.GetCurrentIdentity(impersonationCredentials.Username,
                                                                    impersonationCredentials.Password);
                    impersonationContext = wi.Impersonate();
                }

                try
                {
                    if (
                        physicalMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                        physicalMachine.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase) ||
                        physicalMachine.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                        physicalMachine.Equals(".",StringComparison.OrdinalIgnoreCase))
                    {
                        // When the physical machine is the local one, no credentials are passed to
                        // the WMI registry calls. The impersonation started above, if any, still
                        // stays in effect until the finally block.
                        impersonationCredentials = null;
                    }

                    // Each subkey of Cluster\Nodes on the physical machine stands for one node,
                    // and its NodeName value gives the server name to add.
                    foreach (var key in WmiHelper.EnumRegistryKeys(physicalMachine, RegistryHive.LocalMachine, @"Cluster\Nodes", impersonationCredentials))
                    {
                        string clusterNode = WmiHelper.GetRegistryStringValue(physicalMachine, RegistryHive.LocalMachine,
                                                                     @"Cluster\Nodes\" + key, "NodeName", impersonationCredentials);
                        
                        LivePBServer pbServer = new LivePBServer(Guid.NewGuid(), clusterNode, clusterNode, clusterNode, virtualServer.Role, virtualServer.FarmId);

                        foreach (LivePBServiceInstance serviceInstance in virtualServer.ServiceInstances)
                        {
                            pbServer.ServiceInstances.Add(serviceInstance);
                        }

                        pbServer.IsDatabaseServer = true;
                        pbServer.IsSQLClusterNode = true;

                        if (pbServers != null && !pbServers.Any(s => s.Name.Equals(pbServer.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            pbServers.Add(pbServer);
                            Logger.Instance.Debug(string.Format("Added node {0} for SQL cluster {1}", clusterNode, virtualServer.Name));
                        }
                        // Set for every enumerated node, even one already in the list, so a true
                        // result means nodes were found, not that any were added.
                        retVal = true;
                    }
                }
                catch (Exception exc)
                {
                    throw new PBException(string.Format("Could not get cluster nodes of {0} from {1} because of: {2}", virtualServer.Name, physicalMachine, exc.Message), exc);
                }
                finally
                {
                    // Impersonation is undone on both success and failure so the thread does not
                    // keep the other identity.
                    if (impersonationContext != null)
                    {
                        impersonationContext.Undo();
                        impersonationContext.Dispose();
                    }
                }
                
            }
            return retVal;
        }

        /// <summary>
        /// Gets the computer name from its DNS name.
        /// </summary>
        /// <param name="name">DNS name</param>
        public static string GetComputerNameFromDns(string name)
        {
            string fullMachineName = name;
            try
            {
                // first split it if there's a comma before getting the DNS works
                IPHostEntry ipHostInfo = Dns.GetHostEntry(name.Split(',')[0].Trim());

                // only select the part before the first period or the server\instance will be incorrect
                int pos = ipHostInfo.HostName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
                // When the resolved host name contains no period, the original input is returned,
                // comma part included, not the DNS host name.
                if (pos >= 0)
                    fullMachineName = ipHostInfo.HostName.Remove(pos);
            }
            catch (Exception exc)
            {
                // DNS failures only log, and the input name is returned unchanged.
                Logger.Instance.Debug(String.Format("Error getting DNS info for '{0}'", name), exc);
            }

            return fullMachineName;
        }

        /// <summary>
        /// Get the FQDN for a remote computer
        /// </summary>
        public static string GetFQDNForRemoteComputer(string remoteComputerName)
        {
            // Returns an empty string, not null, when DNS resolution fails.
            string fqdn = string.Empty;
            try
            {
                IPHostEntry ipHostEntry = Dns.GetHostEntry(remoteComputerName);
                fqdn = ipHostEntry.HostName;
            }
            catch (Exception exc)
            {
                Logger.Instance.Debug(String.Format("Error getting DNS info for '{0}'", remoteComputerName), exc);
            }
            

            return fqdn;
        }


        /// <summary>
        /// Converts the type to a friendly text.
        /// </summary>
        public static string CdbRestoreSourceTypeToString(CdbRestoreSourceType type)
        {
            string mountType = string.Empty;
            // Maps each restore source to its localized label. Values not listed get the Unknown
            // label.
            switch (type)
            {
                case CdbRestoreSourceType.BAK_FILE:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_Bak;
                    break;
                case CdbRestoreSourceType.MDF_FILE:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_Mdf;
                    break;
                case CdbRestoreSourceType.LINKED_CDB:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_Linked_Cdb;
                    break;
                case CdbRestoreSourceType.FARM_FULL_BACKUP:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_Farm_Backup;
                    break;
                case CdbRestoreSourceType.SHAREPOINT_BACKUP:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_SharePoint_Farm_Backup;
                    break;
                default:
                    mountType = Melretro.Dorvetro.Shared.SharedResources.Cdb_Mount_Unknown;
                    break;
            }
            return mountType;
        }

        /// <summary>
        /// Method that validates and creates a directory if it doesn't exists
        /// </summary>
        public static bool CheckCreateDirectory(string path)
        {
            bool result = true;

            // Trailing backslashes are removed before the existence check. A null path throws
            // here, outside the try.
            while (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            if (!Directory.Exists(path))
            {
                try
                {
                    // True is returned when the directory already exists or is created. Any
                    // creation failure gives false instead of throwing.
                    Directory.CreateDirectory(path);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes a set of backup set files in a given path.
        /// </summary>
        /// <param name="stagingPath">Folder where files will be deleted from.</param>
        /// <param name="fileNames">Array of file names to be deleted.</param>
        public static void DeleteStagingFiles(string stagingPath, string fileNames)
        {
            if (string.IsNullOrEmpty(stagingPath) || !Directory.Exists(stagingPath))
                return;

            // Paths of 260 characters or more are converted through the long-file-name helper
            // before any directory calls.
            if (stagingPath.Length >= 260)
                stagingPath = Melretro.IO.File.Helpers.ConvertLongFilename(stagingPath);

            if (!stagingPath.EndsWith(@"\"))
            {
                stagingPath += @"\";
            }

            var dirs = Directory.GetDirectories(stagingPath);
            foreach (var dir in dirs)
            {
                // Subfolders are emptied first with an empty file list, which deletes every file
                // in them and then tries to remove each folder.
                DeleteStagingFiles(dir, string.Empty);
            }

            if (!string.IsNullOrEmpty(fileNames))
            {
                // Names are separated by semicolons and used exactly as given. They are not
                // combined with stagingPath, so each entry needs to be a full path. Names that do
                // not exist are skipped.
                var arrFileNames = fileNames.Split(";".ToCharArray());

                foreach (var fileName in arrFileNames)
                {
                    //The file itself
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Delete failures, such as locked files, are ignored so the remaining
                            // files are still tried.
                            File.Delete(fileName);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }
            else
            {
                //delete all files in the directory.
                foreach (var fileName in Directory.GetFiles(stagingPath))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
            try
            {
                // The folder is removed only when it holds no files. Directory.Delete is not
                // recursive, so a folder with leftover subfolders throws, and that error is
                // ignored.
                if (Directory.GetFiles(stagingPath).Length == 0)
                {
                    //Remove directory after cleanup
                    Directory.Delete(stagingPath);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Gives a backup set name for two files a MDF and an LDF
        /// </summary>
        public static string CreateBackupSetNameForMDF(string backupSetName)
        {
            // The last three characters are replaced with "ldf" and the two names are joined by "'
            // and '". Example: "db.mdf" gives "db.mdf' and 'db.ldf". Inputs shorter than three
            // characters make Substring throw.
            return string.Format("{0}' and '{1}", backupSetName, backupSetName.Substring(0, backupSetName.Length-3) + "ldf");
        }

        private static string CreateSQLFieldString(string name, string value)
        {
            // Builds name='value' with embedded quotes doubled and null treated as empty. Example:
            // ("a", "x'y") gives a='x''y'.
            return string.Format("{0}='{1}'", name, (value ?? string.Empty).Replace("'", "''"));
        }

        /// <summary>
        /// Retrieves the name of the database the file belongs to.
        /// </summary>
        /// <param name="filePath">Path to the file to look into. The file can be an MDF file or a SQL backup file</param>
        /// <param name="sqlConnectionString">SQL Connection string to access the server.</param>
        public static string RetrieveDatabaseName(string filePath,string sqlConnectionString)
        {
            string dbName = string.Empty;
            // The file extension picks the query: MDF files are read with DBCC CHECKPRIMARYFILE,
            // and anything else is treated as a backup and read with RESTORE HEADERONLY.
            bool isMdf = filePath.EndsWith(".mdf", StringComparison.InvariantCultureIgnoreCase);
            try
            {
                string cmd = isMdf ? @"dbcc checkprimaryfile (N'{0}' , 2)" : @"RESTORE HEADERONLY FROM DISK = N'{0}'";
                using (var connection = CreateSQLConnection(Melretro.Dorvetro.Shared.Encryption.EncryptionHelper.QuickEncrypt(sqlConnectionString)))
                {
                    using (var command = new SqlCommand(string.Format(cmd, filePath.Replace("'", "''")), connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (isMdf)
                            {
                                // This DBCC option returns property/value rows, and the row whose
                                // property is "Database name" holds the name.
                                while (reader.Read())
                                {
                                    if (reader["property"].ToString().Equals("Database name"))
                                    {
                                        dbName = reader["value"].ToString();
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Only the first backup set in the header is read.
                                if (reader.Read())
                                {
                                    dbName = reader["DatabaseName"].ToString();
                                }
                            }
                          
                        }
                    }

                }
                
            }
            catch (Exception exc)
            {
                // Any failure, such as a password-protected backup, an unreadable file or a
                // connection error, is logged and an empty string is returned.
                Logger.Instance.Debug(String.Format("Unable to retrieve the database name from the file {0}. The file may be protected with password.",filePath),exc);
            }
            return dbName;
        }


        /// <summary>
        /// This method checks whether or not the Protocols are enabled for SQL
        /// </summary>
        /// <param name="server">Instance of SQL to evaluate</param>
        public static bool IsProtocolsEnabledForSQL(string server)
        {
            Logger.Instance.Verbose("Starting TCP validation.");
            // An empty server name counts as enabled, so the check never blocks in that case.
            if (string.IsNullOrEmpty(server))
                return true;

            try
            {
                // Both the 64-bit and the 32-bit (Wow6432Node) client alias keys are searched. The
                // first alias found replaces the server name, and errors while reading are logged
                // and leave the name unchanged.
                string[] cligonfPaths = {"SOFTWARE\\Microsoft\\MSSQLServer\\Client\\ConnectTo", "SOFTWARE\\Wow6432Node\\Microsoft\\MSSQLServer\\Client\\ConnectTo"};
                string instancename = null;

                foreach (string cpath in cligonfPaths)
                {
                    instancename = SQL.SQLHelper.ReadSqlInstanceRegistryKey(cpath, server);
                    if (!string.IsNullOrEmpty(instancename))
                    {
                        server = instancename;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Unable to read the cliconfg value: {0}.",ex.Message);
                Logger.Instance.Verbose(msg);
            }

            var defaultInstance = "MSSQLSERVER";
            // "SERVER\INSTANCE" is split into machine and instance. Without a backslash the
            // default instance name MSSQLSERVER is used.
            var sqlInstances = server.Split('\\');
            if (sqlInstances.Length > 1)
            {
                defaultInstance = sqlInstances[1];
                server = sqlInstances[0];
            }

            return getTcpEnabledValue(server, defaultInstance);
        }

        /// <summary>
        /// Extracts the incoming URLs for web applications
        /// </summary>
        public static List<string> GetIncommingUrls(SpContentMetadata cdbAccessData)
        {
            List<string> incomingUrls = new List<string>();
            // The database name goes into a bracketed identifier, so any ']' is doubled to keep it
            // inside the brackets.
            string queryCdb = string.Format(@"select Value
                                from [{0}].[dbo].[DatabaseInformation]
                                where Name like 'AlternateAccessMappingXml'", (cdbAccessData.Database ?? string.Empty).Replace("]", "]]"));


            // The connection has no initial catalog because the query names the database in full.
            using (var connection = BackupSQLConnection(cdbAccessData.ServerName, cdbAccessData.UserName, cdbAccessData.Password))
            {
                SqlCommand command = new SqlCommand(queryCdb, connection);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row's value is XML holding the alternate access mappings, and every
                        // URL parsed from it is appended, so duplicates across rows are kept.
                        var urls = ContentDataBaseInfo.RecoverPathsFromXml(reader[0].ToString());
                        incomingUrls.AddRange(urls);
                    }
                }
            }
            return incomingUrls;
        }


        public static string ConvertUncToLocalPath(string uncFilePath, string hostname)
        {
            // The shares on the host map share paths (keys) to local folders (values).
            IDictionary<string, string> sharedLocations = WmiHelper.GetSharedLocations(hostname);

            int minShareLength = int.MaxValue;
            var localPath = string.Empty;
            foreach (KeyValuePair<string, string> sharedLocation in sharedLocations)
            {
                // Among all shares that prefix the path, the one leaving the shortest remainder
                // wins, which is the longest matching share. Example: path "\\h\s\a\b.bak" with
                // share "\\h\s" mapped to "D:\data" gives "D:\data\a\b.bak". The remainder is
                // lower-cased. An exact match returns the share's folder at once, and no match
                // returns an empty string.
                if (uncFilePath.StartsWith(sharedLocation.Key, StringComparison.CurrentCultureIgnoreCase))
                {
                    string remainingPath = uncFilePath.ToLower().Replace(sharedLocation.Key.ToLower(), string.Empty);

                    if (!remainingPath.Any())
                    {
                        localPath = sharedLocation.Value;
                        break;
                    }

                    if (remainingPath.Length < minShareLength)
                    {
                        minShareLength = remainingPath.Length;
                        localPath =
                            Path.Combine(sharedLocation.Value, remainingPath.TrimStart("\\".ToArray()));
                    }
                }
            }

            return localPath;
        }

        public static bool IsOperationCompatibleWithBackupType(OperationType type)
        {
            // Only Link, Backup, Mount and Automount are accepted. Any other operation type gives
            // false.
            switch (type)
            {
                case OperationType.Link:
                case OperationType.Backup:
                case OperationType.Mount:
                case OperationType.Automount:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indicates if a URL is a host-named URL. This method does not validate the URL.
        /// </summary>
        public static bool IsHostNamedUrl(string url)
        {
            return Regex.Match(url, UrlPattern + ".*?//.*?").Success;
        }
        public const string UrlPattern = ".*?//.*?/";

        /// <summary>
        /// Parses a host-named URL from a SP Node. This method does not validate the node.
        /// </summary>
        public static string ParseHostNamedUrl(SpContentNode spNode)
        {
            string[] separatedId = spNode.Id.Replace("%2F", "/").Split('/');
            string siteCollectionSubUrl = string.Empty;
            if (separatedId.Length > 2)
            {
                siteCollectionSubUrl = separatedId[2];
            }

            if (separatedId.Length > 3)
            {
                siteCollectionSubUrl = siteCollectionSubUrl + "/" + separatedId[3];
            }

            return string.Format("{0}/{1}", spNode.HostNamedSiteUrl.TrimEnd('/'), siteCollectionSubUrl.TrimStart('/')).TrimEnd('/');
        }

        /// <summary>
        /// Returns a host named url (webappname/scname/scsubname) out of a SPSite Url.
        /// Don't use this method with url with the http(s)://webappname ect. Use ParseHostNamedUrl instead.
        /// </summary>
        public static string GetHostNamedUrl(string url)
        {
            // Keeps only segments 2 and 3 after decoding "%2F". Example: "a/b/c/d/e" gives "c/d".
            // Fewer than three segments give an empty string.
            url = url.Replace("%2F", "/");
            var separatedId = url.Split('/');
            string siteCollectionSubUrl = string.Empty;

            if (separatedId.Length > 2)
            {
                siteCollectionSubUrl = separatedId[2];
            }

            if (separatedId.Length > 3)
            {
                siteCollectionSubUrl = siteCollectionSubUrl + "/" + separatedId[3];
            }

            return siteCollectionSubUrl;
        }

        /// <summary>
        /// Returns the second segment of the url, the root managed path (i.e. sites).
        /// </summary>
        public static string GetHostNamedManagedPath(string url)
        {
            // Returns segment 1. Example: "webapp/sites/sc" gives "sites". A string without '/'
            // gives an empty string.
            var separatedId = url.Split('/');

            if (separatedId.Length > 1)
            {
                return separatedId[1];
            }

            return string.Empty;
        }



        public static bool HasManagedPath(SpContentNode spNode)
        {
            // The node's HostNamedSiteUrl is inserted into the pattern as is, and the pattern then
            // needs at least one more slash-terminated segment after it in the decoded, trimmed
            // link.
            return Regex.Match(spNode.UrlLink.Replace("%2F", "/").TrimEnd('/'), string.Format(@".*?{0}/.*?/", spNode.HostNamedSiteUrl)).Success;
        }

        /// <summary>
        /// Formats a host-named url with the prefix http[s]://.
        /// </summary>
        public static string FormatHostNamedUrl(string hostNamedUrl,bool hasSSLEnabled)
        {
            // Null or empty input gives an empty string, so no bare scheme is ever produced.
            if (string.IsNullOrEmpty(hostNamedUrl))
                return string.Empty;
                
            
            return string.Format(hasSSLEnabled ? @"https://{0}" : @"http://{0}", hostNamedUrl);
        }

        public static bool IsOperationAnImportedBackupSet(string operationDescription)
        {
            var result = false;
            // The text after the last "(imported " marker, with the closing parenthesis removed,
            // has to parse as a DateTime. Text that ends with ")" but has no parsable date gives
            // false.
            if (!string.IsNullOrEmpty(operationDescription) && operationDescription.Contains("(imported ") && operationDescription.EndsWith(")"))
            {
                var components = operationDescription.Remove(operationDescription.Length - 1).Split(new[] { "(imported " }, StringSplitOptions.None);
                DateTime timeStamp;
                if (DateTime.TryParse(components[components.Length - 1], out timeStamp))
                {
                    result = true;
                }
            }

            return result;
        }

  

        /// <summary>
        /// Figures out if TCP convention is enabled in order to use WMI for SQLClient
        /// </summary>
        private static bool getTcpEnabledValue(string server, string instanceName)
        {

            try
            {
                // Reads the instance's TCP settings from the remote machine's registry. Any
                // failure, such as remote registry access being refused, is logged and treated as
                // disabled.
                using (var regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server))
                {
                    using (var keySqlServer = getServerInstance(regKey, instanceName))
                    {
                        // A missing TCP key counts as enabled, while a present key needs an
                        // Enabled value equal to 1. A key with no Enabled value falls through and
                        // returns false.
                        if (keySqlServer == null)
                            return true;

                        foreach (var value in keySqlServer.GetValueNames())
                        {
                            if (string.Equals(value, "Enabled", StringComparison.CurrentCultureIgnoreCase))
                              return ((int)keySqlServer.GetValue(value) == 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Unable to get the TCP configuration for the server {0}: {1}.", server, ex.Message);
                Logger.Instance.Verbose(msg);
            }
            return false;
        }

        private static RegistryKey getServerInstance(RegistryKey keySqlServer, string instanceName)
        {
            RegistryKey tcpKey = null;
            // Each prefix is joined with the instance name and tried in order, and the first TCP
            // key that exists is returned. Example: instance INST first tries "MSSQL10.INST". The
            // caller disposes the returned key.
            string[] years = {"MSSQL10", "MSSQL10_50", "MSSQL11","MSSQL12"};
            const string path = @"Software\Microsoft\Microsoft SQL Server\{0}\MSSQLServer\SuperSocketNetLib\Tcp";
            foreach (string year in years)
            {
                var instancePath = string.Format("{0}.{1}", year, instanceName);
                instancePath = string.Format(path, instancePath);

                tcpKey = keySqlServer.OpenSubKey(instancePath);

                if (tcpKey != null)
                    break;
            }

            return tcpKey;
        }

        public static string FormatBytes(double bytes)
        {
            string [] suffix = {"B", "KB", "MB", "GB", "TB"};
            int i;
            double dblSByte = bytes;
            // Divides by 1024 until the value drops below 1024 or TB is reached, and the last
            // quotient is printed with up to two decimals. Example: 1536 gives "1.5KB", and 500
            // gives "500B".
            for (i = 0; i < suffix.Length - 1 && bytes >= 1024; i++, bytes /= 1024)
            {
                dblSByte = bytes / 1024.0;
            }
            return String.Format("{0:0.##}{1}", dblSByte, suffix[i]);
        }

        public static bool IsFaultToleranceServerCandidate(BackupServiceCapability capability, bool isSuspended)
        {
            // A server qualifies only when it has the ContentProvider flag and is not suspended.
            return (capability & BackupServiceCapability.ContentProvider) == BackupServiceCapability.ContentProvider && !isSuspended;
        }

        public static void FillDataBaseIds(ApplicationServiceInstanceComponent appInstance, List<ApplicationDatabase> databaseGuids)
        {
            var doc = new XmlDataDocument();
            // Setting XmlResolver to null stops the document from resolving external entities
            // while loading.
            doc.XmlResolver = null;
            doc.LoadXml(appInstance.Xml);

            var guides = doc.GetElementsByTagName("fld");
            foreach ( XmlNode item in guides)
            {
                if (string.IsNullOrEmpty(item.InnerText))
                    continue;

                var att = item.Attributes;
                if (att == null)
                    continue;

                var typeAtt = att.GetNamedItem("type");

                if(typeAtt == null)
                    continue;

                var value = typeAtt.Value;

                // Only the first comma-separated part of the type attribute is compared with the
                // DatabaseType of the supplied databases.
                var attributes = value.Split(new[] { ',' });

                if ( attributes.Count() <= 0 )
                    continue;

                var type = attributes.ElementAt(0);
               
                var didWebAppGuid = databaseGuids.Any(c => c.DatabaseType.Equals(type));

                if( didWebAppGuid )
                {
                     // The element text must be a GUID once the type matches, or the constructor
                     // throws out of the method. Only a database with that id is added, at most
                     // one per element.
                     var id = new Guid(item.InnerText);



                    foreach (ApplicationDatabase dbId in databaseGuids)
                    {
                        if ( dbId.Id == id )
                        {
                            appInstance.Databases.Add(dbId);
                            break;
                        }
                    }
                }
            }

        }

        public static T GetValue<T>(SqlDataReader reader, string column)
        {
            T val = default(T);

            try
            {
               // DBNull gives default(T). A value of another type is written to the console and
               // default(T) is returned, while an unknown column name throws from GetOrdinal.
               if (!reader.IsDBNull(reader.GetOrdinal(column)))
                {
                    val = (T)reader.GetValue(reader.GetOrdinal(column));
                }
            }
            catch (InvalidCastException ex)
            {
                Console.WriteLine(ex);
            }
            return val;
        }

        public static List<ApplicationServiceComponent> GetAppServicesBaseClassId(string serverName, string sharepoint_config, Guid farmId, string buildVersion)
        {
            List<ApplicationServiceComponent> baseClasses = new List<ApplicationServiceComponent>();

            try
            {
                // Connects with integrated security straight to the named configuration database.
                // Any failure is logged and an empty list is returned.
                using (var connection = BackupSQLConnection(serverName, null, null, sharepoint_config))
                {
                    baseClasses = ApplicationServiceHelper.RecoverServiceApplicationsBck(connection, farmId, buildVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Verbose(ex.Message);
            }

            return baseClasses;
        }

        /// <summary>
        /// Returns a guid from a nullable guid. If the id is null then an empty guid is returned.
        /// </summary>
        public static Guid GetGuidFromNullableGuid(Guid? id)
        {
            // Null maps to Guid.Empty, so callers can compare against Empty without checking for
            // null.
            return ((id == null) || (!id.HasValue))
                       ? Guid.Empty
                       : id.Value;
        }

        /// <summary>
        /// Parses a string that should hold a Guid information and converts it into a valid guid. If the string is not
        /// valid an empty Guid is returned.
        /// </summary>
        /// <param name="id">The string guid</param>
        public static Guid ParseGuid(string id)
        {
            Guid guid = Guid.Empty;
            try
            {
                if (string.IsNullOrEmpty(id))
                    return guid;

                id = id.Trim();
                // Exactly 36 characters are parsed whole. Longer input is cut to its first 36
                // characters, so a GUID followed by extra text still parses. Shorter input makes
                // Substring throw, which is logged and gives Guid.Empty.
                if (id.Length == 36)
                {
                    guid = new Guid(id);
                }
                else
                {
                    guid = new Guid(id.Substring(0, 36));
                }

            }
            catch (Exception)
            {
                Logger.Instance.Verbose(string.Format("The value '{0}' cannot be converted to Guid, empty guid is going to be returned.", id));
            }

            return guid;
        }

        /// <summary>
        /// Shared across all calls and cycles through 1 to 99, then back to 0. It tells apart long
        /// names that would otherwise truncate to the same text.
        /// </summary>
        private static int auxPrefix = 0;

        public static string GenerateMountDbNameForLongName(string sOriginalDbName, string sDateTime)
        {
            // Names over 99 characters after the cut to 101 get a counter suffix after being cut
            // to 99. Example: a 100-character name on the first call gives "ML_TEMP_DB_" + 99
            // characters + "1_" + sDateTime. Shorter names are used whole.
            sOriginalDbName = TruncateToMaxLength(sOriginalDbName, 101);
            if(sOriginalDbName.Length > 99)
            {
                //handle the case when 2 dbname's have equal name
                auxPrefix = ((auxPrefix = auxPrefix + 1) > 99) ? 0 :auxPrefix;
                return string.Format("ML_TEMP_DB_{0}{2}_{1}", TruncateToMaxLength(sOriginalDbName, 99),
                                     sDateTime, auxPrefix);
            }
            return string.Format("ML_TEMP_DB_{0}_{1}", sOriginalDbName,
                                 sDateTime);
        }

        /// <summary>
        /// Normalizes a logical path based on MOSS-SMF methodology.
        /// </summary>
        public static string NormalizeLogicalPath(string logicalPath)
        {
            string normalizedLogicalPath = string.Empty;
            // Keeps the last two backslash-separated parts. Example: "\A\B\C\" gives "B\C". A path
            // without a backslash gives an empty string, and one with a single part after trimming
            // keeps that part.
            if (logicalPath != null && logicalPath.Contains(@"\"))
            {
                normalizedLogicalPath = logicalPath.Trim('\\');
                string[] logicalPathComponents = normalizedLogicalPath.Split('\\');
                int numberOfComponents = logicalPathComponents.Count();
                if (numberOfComponents >= 2)
                {
                    normalizedLogicalPath = string.Format(@"{0}\{1}", logicalPathComponents[numberOfComponents - 2], logicalPathComponents[numberOfComponents - 1]);
                }
            }
            
            Logger.Instance.Verbose(string.Format("The logical path was normalized from {0} to {1}.", logicalPath, normalizedLogicalPath));
            return normalizedLogicalPath;
        }

        public static bool GenericListsComparator<T>(IEnumerable<T> list1, IEnumerable<T> list2, IEqualityComparer<T> comparer)
        {
            // Checks multiset equality under the comparer, so order is ignored but repeat counts
            // matter. Example: [a,a,b] against [b,a,a] is true, while [a,b] against [a,b,b] drives
            // b to -1 and gives false.
            var cnt = new Dictionary<T, int>(comparer);
            foreach (var s in list1)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]++;
                }
                else
                {
                    cnt.Add(s, 1);
                }
            }
            foreach (var s in list2)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]--;
                }
                else
                {
                    return false;
                }
            }
            return cnt.Values.All(c => c == 0);
        }


        /// <summary>
        /// Removes the last portion of the SC Url.
        /// </summary>
        public static string RemoveSiteNameTemplate(string urlSiteColl)
        {
            // Only the first occurrence of the suffix is removed. Example: "Team - Site
            // Collection" gives "Team".
            if (urlSiteColl.Contains(" - Site Collection"))
            {
                int indexOfTemplate = urlSiteColl.IndexOf(" - Site Collection");
                return urlSiteColl.Remove(indexOfTemplate, " - Site Collection".Length);
            }

            return urlSiteColl;
        }


        public static string RemoveInvalidFilenameCharacters(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            StringBuilder sanitisedNameBuilder = new StringBuilder(filename.Length);
            foreach (char c in filename)
            {
                // Each listed character is replaced with a space rather than removed, so the
                // length stays the same. Example: "a:b" gives "a b".
                if (Array.IndexOf(InvalidFilenameChars, c) >= 0)
                {
                    sanitisedNameBuilder.Append(' ');
                    continue;
                }
                sanitisedNameBuilder.Append(c);
            }
            return sanitisedNameBuilder.ToString();
        }

        public static char[] InvalidFilenameChars ={'^', '/', '?', '<', '>', '\\', ':', '*', '|', '"'};

        /// <summary>
        /// Validates the format of the backup service account name (domain\user)
        /// and that it exists in AD.
        /// </summary>
        /// <param name="backupServiceAccount">Backup service account credentials.</param>
        public static bool IsBackupServiceAccountValid(string backupServiceAccount)
        {
            Logger.Instance.Debug(string.Format("IsBackupServiceAccountValid({0})",backupServiceAccount));

            // The domain must start with a letter and have at least two characters from letters,
            // digits, '.' and '-'. The user part cannot be only spaces or periods and cannot
            // contain any of the excluded characters. A null account makes Match throw.
            string regExPatron = @"^([a-zA-Z][a-zA-Z0-9.-]+)\\(?![\x20.]+$)([^\\/""[\]:|<>+=;,?*@]+)$";
            
            Regex regEx = new Regex(regExPatron);

            if (!regEx.Match(backupServiceAccount).Success)
            {
                /* Username Failed */
                return false;
            }

            /* do AD validation with Account Manager*/
            if (!AccountsHelper.IsUserValidInAD(backupServiceAccount))
            {
                /* AD VALIDATION FAILED */
                return false;
            }

            return true;
            
        }

        public static DateTime GetHeartbeatLimitDateTime()
        {
            // The cutoff is now minus (heartbeat interval - 1) seconds. Example: a 60-second
            // interval gives a time 59 seconds ago in UTC.
            var padding = Melretro.Dorvetro.Shared.Service.Management.ManagementServiceConfig.Instance.HeartbeatIntervalInSeconds - HeartbeatIntervalPadding;
            return DateTime.UtcNow.AddSeconds(-padding);
        }
    }
}
