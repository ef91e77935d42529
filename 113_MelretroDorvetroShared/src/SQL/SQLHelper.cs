/*
 * Lists SQL Server backup sets from two sources and turns each one into an SQLBackupSet through
 * BackupSetBuilder. The first source is msdb backup history on chosen instances; the second is
 * .bak files read directly with RESTORE HEADERONLY and LABELONLY. For files, one open connection
 * is shared across three stages: password types are probed per file and position, the combined
 * flags pick the WITH options for the label queries that collect media family data, and then the
 * header rows are read. Other helpers check file reachability through xp_fileexist and header
 * reads, test roles, detach or drop mounted databases and delete their files, collect server and
 * cluster details, and parse SQL alias registry values. Values placed in query text go through
 * EscapeSqlLiteral or EscapeSqlIdentifier first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data.SqlClient;
using System.Linq;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Helpers;
using Microsoft.Win32;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Holds no mutable state; the readonly strings below are query templates and markers that the
    /// methods share.
    /// </summary>
    public static class SQLHelper
    {
        /// <summary>
        /// HEADERONLY reports this backup name for a set whose password was not supplied, so
        /// password probing treats such a row as an unresolved position.
        /// </summary>
        private static readonly string PasswordProtectedDefaultName = "*** PASSWORD PROTECTED ***";
        /// <summary>
        /// {0} is the escaped file path; callers may append " WITH " and security options before
        /// formatting.
        /// </summary>
        private static readonly string SqlHeaderQuery = @"RESTORE HEADERONLY FROM DISK = '{0}'";
        private static readonly string SqlLabelQuery = @"RESTORE LABELONLY FROM DISK = '{0}' ";
        /// <summary>
        /// A message substring used to recognise a backup that this server cannot read; probing
        /// turns it into _ErrorHigherSQLVersion.
        /// </summary>
        private static readonly string SQLVersionErrorIdentifier = "cannot process this media family";
        /// <summary>
        /// Returns Name for objects of one ClassId whose Id is among the first ten ObjectIds of
        /// Dependencies rows whose dependant has another ClassId; GetCentralAdminContentDb reads
        /// the first column.
        /// </summary>
        private static readonly string SqlGetCentralAdminDb = "select Name from dbo.Objects where ClassId = '3D4F5451-1735-48BB-B920-76C1EC240B1D' AND dbo.Objects.Id in ( SELECT TOP 10 ObjectId FROM dbo.Dependencies INNER JOIN dbo.Objects ON DependantId = Id  where ClassId = '4C0FA7BC-0812-4ED2-80AB-89D752898BC6')";
        /// <summary>
        /// {0} is an upper bound on finish date, {1} the escaped database name, {2} an LSN matched
        /// against either database_backup_lsn or first_lsn, and {3} a type letter; rows of type 'D'
        /// also pass.
        /// </summary>
        private static readonly string RebuildBackupSetFilter = "WHERE msdb.dbo.backupmediafamily.device_type = 2 AND msdb.dbo.backupset.backup_finish_date <= (CONVERT(datetime, '{0}')) AND msdb.dbo.backupset.database_name  = '{1}' AND (msdb.dbo.backupset.database_backup_lsn = {2} or msdb.dbo.backupset.first_lsn = {2}) AND(type = '{3}' or type = 'D')";

        /// <summary>
        /// Joins media families, backup sets and media sets on media_set_id, and {0} takes a WHERE
        /// clause. The aliases server, password and media_pass are the column names the instance
        /// reader looks up. Ordering by family_sequence_number keeps the stripes of one set
        /// consecutive.
        /// </summary>
        private static readonly string SqlBackupSetQuery = @"
SELECT CONVERT(CHAR(100), SERVERPROPERTY('ComputerNamePhysicalNetBIOS')) AS server,
msdb.dbo.backupset.name, msdb.dbo.backupset.position, msdb.dbo.backupset.is_password_protected password, msdb.dbo.backupmediaset.is_password_protected media_pass,
msdb.dbo.backupset.database_name,
msdb.dbo.backupset.backup_start_date,msdb.dbo.backupset.backup_finish_date,msdb.dbo.backupset.type,
msdb.dbo.backupset.database_backup_lsn, msdb.dbo.backupset.checkpoint_lsn, msdb.dbo.backupmediafamily.physical_device_name,
msdb.dbo.backupset.first_lsn, msdb.dbo.backupset.last_lsn, msdb.dbo.backupset.backup_size,msdb.dbo.backupmediafamily.media_set_id,
msdb.dbo.backupset.last_family_number, msdb.dbo.backupmediafamily.family_sequence_number
FROM msdb.dbo.backupmediafamily 
INNER JOIN msdb.dbo.backupset ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupset.media_set_id 
INNER JOIN msdb.dbo.backupmediaset ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupmediaset.media_set_id
{0}
ORDER BY msdb.dbo.backupset.database_name, msdb.dbo.backupset.backup_finish_date, msdb.dbo.backupmediafamily.family_sequence_number";

        /// <summary>
        /// Each dictionary key is an instance and its value list goes to the builder. A failure on
        /// one instance is logged as a warning and skipped, so the result can be partial or empty
        /// but the call does not throw for a single server.
        /// </summary>
        public static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers)
        {
            var backupSets = new List<SQLBackupSet>();

            foreach (KeyValuePair<string, IList<string>> item in selectedSqlServers)
            {
                try
                {
                    var backupsetBuilder = new BackupSetBuilder(item.Key, item.Value);
                    var backupSetsDiscovered = BuildBackupSetsFromSQLInstance(backupSetFilter, backupsetBuilder);

                    backupSets.AddRange(backupSetsDiscovered);
                }
                catch (Exception ex)
                {
                    string exceptionMessage = string.Format(ErrorMessages._ErrorGettingSQLServers, item.Key);
                    Logger.Instance.Warn(exceptionMessage, ex);
                }
            }

            return backupSets;
        }

        /// <summary>
        /// Entry point for .bak files; when onlyCheckPassword is true, only the password probe
        /// runs, an empty list is returned, and any unreadable file surfaces as an exception.
        /// </summary>
        public static List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string encryptedConnectionString,
            SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword)
        {
            var builder = new BackupSetBuilder(encryptedConnectionString);

            return BuildBackupSetsFromSQLFiles(bakFilesPath, builder, backupsetPreferences, onlyCheckPassword);
        }

        /// <summary>
        /// The steps must run in this order on the one connection: probe the passwords, fold them
        /// into per-file flags, read the media labels with those flags, and then read the headers.
        /// Both later queries need the flags from the probe.
        /// </summary>
        private static List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, BackupSetBuilder backupSetBuilder,
            SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword = false)
        {
            var backupSetList = new List<SQLBackupSet>();

            using (var connection = new SqlConnection(backupSetBuilder.SqlConnectionString))
            {
                connection.Open();

                // Determine password type for every db file using possible candidates
                IDictionary<string, IDictionary<int, int>> backupSetPasswordsByFile = MapPasswordTypesByFile(bakFilesPath, backupsetPreferences, connection);

                // Nothing beyond the probe is wanted, so the list returned here is always empty.
                if(onlyCheckPassword)
                {
                    return backupSetList;
                }

                // Flags type used to read media families of each file
                IDictionary<string, int> passwordTypesByFile = backupSetPasswordsByFile.ToDictionary(t => t.Key, t =>
                {
                    // A null entry maps to UnknownPasswordType rather than to a flag set.
                    if (t.Value == null)
                        return SQLBackupPreferences.UnknownPasswordType;

                    // ORs the per-position types, so one file's query carries every option any of
                    // its sets needed. Example: position 1 resolved as 2 and position 2 as 0 gives
                    // 2; positions with 1 and 2 give 3.
                    int flags = 0;
                    foreach (var flagType in t.Value.Values) flags |= flagType;
                    return flags;
                });

                // find the correct password value for media families
                // and build restore label only query (for non master database)
                var mediaFamilyByFile = RetrieveMediaFamilyData(bakFilesPath, passwordTypesByFile, connection, backupsetPreferences);

                foreach (string path in bakFilesPath)
                {
                    // The WITH options are appended before string.Format, so the path placeholder
                    // stays in the leading part of the query.
                    string query = SqlHeaderQuery;

                    // retrieves password type flag used to read that .bak file
                    int passTypeFlags = passwordTypesByFile[path];

                    // get the database security
                    if (backupsetPreferences != null)
                    {
                        string restoreSecParams = string.Empty;
                        // Built from the combined flags, so a file whose sets use different
                        // protection is still opened with every password any of them required.
                        restoreSecParams = backupsetPreferences.BuildBackupSetSecurityParams(passTypeFlags);
                        if (!string.IsNullOrEmpty(restoreSecParams))
                            query += " WITH " + restoreSecParams;
                    }

                    using (SqlCommand headerCommand = new SqlCommand(string.Format(query, EscapeSqlLiteral(path)), connection))
                    using (SqlDataReader sqlDataReader = headerCommand.ExecuteReader())
                    {
                        // HEADERONLY returns one row per backup set in the file.
                        while (sqlDataReader.Read())
                        {
                            var machineName = sqlDataReader["MachineName"].ToString();
                            var backupSetName = sqlDataReader["BackupName"].ToString();
                            var databaseDataName = (string)sqlDataReader["DatabaseName"];
                            DateTime backupDate = (DateTime) sqlDataReader["BackupStartDate"];
                            DateTime backupFinishTime = (DateTime) sqlDataReader["BackupFinishDate"];
                            // The header's numeric BackupType is mapped to the msdb letters D, L
                            // and I, so file sets carry the same type codes as sets read from
                            // instance history.
                            var type = Convert.ToByte(sqlDataReader["BackupType"]);

                            var backupsetType = string.Empty;
                            switch (type)
                            {
                                case (byte)BackupsetType.FULL:
                                    backupsetType = "D";
                                    break;
                                case (byte)BackupsetType.LOG:
                                    backupsetType = "L";
                                    break;
                                case (byte)BackupsetType.DIFF:
                                    backupsetType = "I";
                                    break;
                                default:
                                    // This continue applies to the reader loop, so rows of any
                                    // other backup type are skipped and produce no set.
                                    continue;
                            }

                            // The LSN columns are numeric and are unboxed directly to decimal; a
                            // DBNull value would make these casts throw.
                            var databaseBackupLsn = (decimal)sqlDataReader["DatabaseBackupLSN"];
                            var firstLsn = (decimal)sqlDataReader["FirstLSN"];
                            var lastLsn = (decimal)sqlDataReader["LastLSN"];
                            var checkPointLsn = (decimal)sqlDataReader["CheckpointLSN"];
                            var backupSize = Convert.ToDecimal(sqlDataReader["BackupSize"]);
                            // Position comes back as smallint and is also the key into the
                            // per-position password map.
                            var position = (short)sqlDataReader["Position"];
                            int backupPwType = SQLBackupPreferences.UnknownPasswordType;

                            var lsnData = new LSNData(databaseBackupLsn, firstLsn, lastLsn, checkPointLsn);

                            // Every set in the same file shares one MediaFamilyHeader taken from
                            // that file's label.
                            var mediaFamilyHeader = mediaFamilyByFile[path];

                            SQLBackupSet sqlDbBackupSet = backupSetBuilder.CreateBackupSet(lsnData, mediaFamilyHeader, backupFinishTime, machineName, databaseDataName,
                                                                                                backupSetName, backupsetType, position, backupSize);

                            // if the uses is restoring using "*** PASSWORD PROTECTED ***" 
                            // the password type info is missing from the HEADERONLY ans LABELONLY queries.
                            // For these cases we build the backupset properties using the pass type reading the file.
                            backupPwType = backupSetPasswordsByFile[path] == null ? SQLBackupPreferences.UnknownPasswordType : backupSetPasswordsByFile[path][position];
                            sqlDbBackupSet.PasswordType = backupPwType;

                            // Sets equal to SQLBackupSet.DefaultValue, the builder's rejected
                            // result, are left out of the list.
                            if (sqlDbBackupSet != SQLBackupSet.DefaultValue)
                            {
                                backupSetList.Add(sqlDbBackupSet);
                            }

                        }
                    }
                }
            }

            return backupSetList;
        }

        /// <summary>
        /// For each distinct path, runs the header query with each candidate security option until
        /// every position reports a real name rather than the protected marker, and records the
        /// candidate's type per position. Paths are compared ignoring case, so duplicates are
        /// probed once. When no candidate resolves the file, it throws the protected-marker error
        /// first, then the media-password error, then the last other error.
        /// </summary>
        private static IDictionary<string, IDictionary<int, int>> MapPasswordTypesByFile(IList<string> backupFiles,
            SQLBackupPreferences backupsetSecurity, SqlConnection sqlConnection)
        {
            // IDictionary<File, IDictionary<Position, Type>>
            // 1 - MEDIA
            // 2 - SQLBACKUP
            // 3 - BOTH

            // return value
            IDictionary<string, IDictionary<int, int>> backupSetPasswordType = new Dictionary<string, IDictionary<int, int>>(StringComparer.CurrentCultureIgnoreCase);
            // in this dict we store the restore command for every possible combination of secured features
            var backupSetPassType = new Dictionary<string, int>();

            // build the possible types of combinations available 
            backupSetPassType[backupsetSecurity.BuildBackupSetSecurityParams(3)] = 3; // BOTH
            // Keys are the generated WITH strings, so two types that produce the same string
            // collapse into one attempt. A type whose options are empty is replaced by the
            // explicit NONE entry.
            backupSetPassType[backupsetSecurity.BuildBackupSetSecurityParams(2)] = 2; // MEDIA
            backupSetPassType[backupsetSecurity.BuildBackupSetSecurityParams(1)] = 1; // SQL BACKUP
            backupSetPassType[string.Empty]                                       = 0; // NONE

            // iterate all backup files provided
            foreach (var backupFile in backupFiles)
            {
                if (!backupSetPasswordType.ContainsKey(backupFile))
                {
                    Exception thrownPasswordException = null;
                    Exception thrownMediaException = null;
                    Exception lastException = null;
                    // The path is escaped once and the result is reused for every attempt.
                    string baseHeaderQuery = string.Format(SqlHeaderQuery, EscapeSqlLiteral(backupFile));
                    // A null value marks the file as unresolved; the check after the loop relies
                    // on it.
                    backupSetPasswordType[backupFile] = null;

                    // One dictionary is shared across attempts. A position read normally takes the
                    // current candidate's value, while a marker row only records Unknown if the
                    // position has no value yet. Example: the first attempt reads position 1 and
                    // sees the marker on position 2; a later attempt that reads position 2 fills
                    // it in.
                    IDictionary<int, int> backupSetEntryResult = new Dictionary<int, int>();

                    // iterate all secured type options until one success
                    foreach (var sectypePair in backupSetPassType)
                    {
                        // append possible secured combinations
                        string headerQueryAttempt = baseHeaderQuery + (string.IsNullOrEmpty(sectypePair.Key) ? string.Empty : (" WITH " + sectypePair.Key));
                        try
                        {
                            using (SqlCommand headerCommand = new SqlCommand(headerQueryAttempt, sqlConnection))
                            using (SqlDataReader sqlDataReader = headerCommand.ExecuteReader())
                            {
                                while (sqlDataReader.Read())
                                {
                                    string backupSetName = sqlDataReader["BackupName"].ToString();
                                    int backupSetPosition = (short)sqlDataReader["Position"];

                                    // we've reached the header info
                                    // at this moment we cannot continue
                                    if (PasswordProtectedDefaultName.Equals(backupSetName, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // This error is only remembered here; it is thrown after
                                        // the loop only if no candidate resolves the whole file.
                                        thrownPasswordException = new PBException(string.Format(ErrorMessages._ErrorReadingBackupSetHeader, backupFile));
                                        if (!backupSetEntryResult.ContainsKey(backupSetPosition))
                                            backupSetEntryResult[backupSetPosition] = SQLBackupPreferences.UnknownPasswordType;
                                    }
                                    else
                                    {
                                        backupSetEntryResult[backupSetPosition] = sectypePair.Value;
                                    }
                                }

                                // try the next combination unless all values in media mapping are good
                                if (backupSetEntryResult.Any(k => k.Value == SQLBackupPreferences.UnknownPasswordType))
                                    continue;

                                // add whole result to parent collection
                                backupSetPasswordType[backupFile] = backupSetEntryResult;
                                // The first candidate that resolves every position wins, and later
                                // candidates are not tried.
                                break;
                            }
                        }
                        catch (SqlException sqle) when (!IsMediaPasswordException(sqle))
                        {
                            // The exception filter sends SQL errors other than a password failure
                            // here, aborting the whole probe. Non-SQL exceptions fall through to
                            // the general catch below.
                            throw new PBException(sqle.Message);
                        }
                        catch (Exception ex)
                        {
                            if (IsMediaPasswordException(ex))
                            {
                                // A media password failure only means this candidate lacked the
                                // right media password, so the loop moves on.
                                thrownMediaException = new PBException(string.Format(ErrorMessages._ErrorReadingBackupSetMediaInfo, backupFile));
                            }
                            else if (ex.Message.Contains(SQLVersionErrorIdentifier))
                            {
                                // A version mismatch cannot be fixed by another option, so probing
                                // stops at once.
                                throw new Exception(ErrorMessages._ErrorHigherSQLVersion);
                            }
                            else
                            {
                                lastException = ex;
                            }
                        }
                    }

                    // Still null means every candidate either failed or left some position
                    // unknown.
                    if (backupSetPasswordType[backupFile] == null)
                    {
                        // theres one case where media pwd is required but it's not
                        if(thrownPasswordException != null)
                        {
                            throw thrownPasswordException;
                        }

                        throw thrownMediaException ?? lastException;
                    }
                }
            }

            return backupSetPasswordType;
        }

        /// <summary>
        /// Matches on the message prefix. Both password probing and HasAccessToTheFile use it to
        /// tell a password failure apart from a missing or unreadable file.
        /// </summary>
        private static bool IsMediaPasswordException(Exception ex)
        {
            // There's no specific type to check for. 
            // The exception thrown contains the below message
            return ex.Message.StartsWith("Access is denied due to a password failure");
        }

        /// <summary>
        /// Builds a dictionary of file to MediaFamilyHeader with data retrieved from the provided files
        /// </summary>
        private static IDictionary<string, MediaFamilyHeader> RetrieveMediaFamilyData(IList<string> backupFiles,
            IDictionary<string, int> passwordTypesByFile, SqlConnection sqlConnection, SQLBackupPreferences backupsetSecurity)
        {
            // Each file must already have an entry in passwordTypesByFile, or the lookup below
            // throws.
            var mediaFamilies = new Dictionary<string, MediaFamilyHeader>();

            foreach (var backupFile in backupFiles)
            {
                var query = SqlLabelQuery;

                // get the database security
                if (backupsetSecurity != null)
                {
                    // LABELONLY reads the media label, so the flags are masked with
                    // SQLBackupPreferences.MediaPassword and any backup-set password part is
                    // dropped.
                    string restoreSecParams = backupsetSecurity.BuildBackupSetSecurityParams(passwordTypesByFile[backupFile] & SQLBackupPreferences.MediaPassword);
                    if (!string.IsNullOrEmpty(restoreSecParams))
                        query += " WITH " + restoreSecParams;
                }

                using (SqlCommand sqlLabelCommand = new SqlCommand(string.Format(query, EscapeSqlLiteral(backupFile)), sqlConnection))
                using (SqlDataReader sqlDataReader = sqlLabelCommand.ExecuteReader())
                {
                    // Only the first label row is used; a file with no row is left out of the
                    // result.
                    if (sqlDataReader.Read())
                    {
                        // Media set data used to restore database from multiple & multiple-striped files
                        var mediaSetId = sqlDataReader["MediaSetId"].ToString();
                        var familyCount = (int)sqlDataReader["FamilyCount"];
                        var familySequenceNumber = (int)sqlDataReader["FamilySequenceNumber"];

                        // Save family data of the current DB file
                        mediaFamilies[backupFile] = new MediaFamilyHeader(mediaSetId, familyCount, familySequenceNumber, backupFile);
                    }
                }
            }

            return mediaFamilies;
        }

        /// <summary>
        /// Re-queries msdb on the stored connection for sets with the same database and LSN, of the
        /// stored type or full, that finished no later than the stored set. It returns the newest
        /// match. Example: matches finishing at 09:00 and 10:00 against a stored 10:00 yield the
        /// 10:00 row. With no match, the input object is returned unchanged.
        /// </summary>
        public static SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet)
        {
            // Check if the database is still available to recover from
            var builder = new BackupSetBuilder(backupSet.EncryptedSqlConnectionString);
            // The date uses a fixed invariant pattern with milliseconds, so CONVERT(datetime)
            // receives the same text whatever the local culture is.
            var backupSetFilter = string.Format(RebuildBackupSetFilter, backupSet.FinishDate.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture), EscapeSqlLiteral(backupSet.DatabaseName),
                                                             backupSet.LsnData.DatabaseLsn, backupSet.Type);
            
            var resultList = BuildBackupSetsFromSQLInstance(string.Format(SqlBackupSetQuery, backupSetFilter), builder);

            // Sorts descending by finish date, so the first element is the most recent match.
            resultList.Sort((a, b) => b.FinishDate.CompareTo(a.FinishDate));
            
            if (resultList.Any()) return resultList[0];

            // The DB is no longer available
            return backupSet;
        }

        private static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(BackupSetFilter backupSetFilter, BackupSetBuilder builder)
        {
            // The filter becomes the WHERE clause, built with the builder's content database list,
            // and is placed into the shared backup set query.
            return BuildBackupSetsFromSQLInstance(string.Format(SqlBackupSetQuery, backupSetFilter.GetSqlRepresentation(builder.ContentDatabases)), builder);
        }

        /// <summary>
        /// Opens its own connection for the query. Every set it returns is stamped with the same
        /// encrypted connection string, which RebuildSqlBackupSet later uses to reach this instance
        /// again.
        /// </summary>
        private static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(string sqlQuery, BackupSetBuilder builder)
        {
            var backupSetByMachine = new List<SQLBackupSet>();
            string encryptedConnectionString = EncryptionHelper.QuickEncrypt(builder.SqlConnectionString);

            using (SqlConnection sqlConnection = new SqlConnection(builder.SqlConnectionString))
            using (SqlCommand sqlCmd = new SqlCommand(sqlQuery, sqlConnection))
            {
                sqlConnection.Open();
                using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader())
                {
                    while (sqlDataReader.Read())
                    {
                        string machineName = sqlDataReader["server"].ToString();
                        string backupSetName = sqlDataReader["name"].ToString();
                        string databaseDataName = (string)sqlDataReader["database_name"];
                        ParseDateTimeCulture.Instance.parseDateTimeCulture(sqlDataReader["backup_start_date"].ToString());
                        // Finish dates come back as text and are parsed through
                        // ParseDateTimeCulture rather than being unboxed as DateTime.
                        DateTime backupFinishTime =
                            ParseDateTimeCulture.Instance.parseDateTimeCulture(sqlDataReader["backup_finish_date"].ToString());
                        int mediaSetId = (int)sqlDataReader["media_set_id"];
                        // last_family_number is tinyint, so it is unboxed as byte and then
                        // widened. It plays the same role as FamilyCount does for file-based sets.
                        int lastFamilyNumber = (byte)sqlDataReader["last_family_number"];
                        var familySequenceNumber = (byte)sqlDataReader["family_sequence_number"];
                        string databaseBackupType = sqlDataReader["type"].ToString();
                        string physicalDeviceName = sqlDataReader["physical_device_name"].ToString();
                        var databaseBackupLsn = (decimal)sqlDataReader["database_backup_lsn"];
                        var firstLsn = (decimal)sqlDataReader["first_lsn"];
                        var lastLsn = (decimal)sqlDataReader["last_lsn"];
                        var checkPointLsn = (decimal)sqlDataReader["checkpoint_lsn"];
                        var backupSize = (decimal)sqlDataReader["backup_size"];
                        // Here position is read as int, while the header path reads it as short,
                        // because the msdb column and the HEADERONLY column have different types.
                        int position = (int)sqlDataReader["position"];
                        bool hasBackupPassword = (bool)sqlDataReader["password"];
                        bool hasMediaPassword = (bool)sqlDataReader["media_pass"];

                        var lsnData = new LSNData(databaseBackupLsn, firstLsn, lastLsn, checkPointLsn);
                        // The media set id is turned into text, and the device name stands in for
                        // the file path in the family header.
                        var mediaFamilyHeader = new MediaFamilyHeader(mediaSetId.ToString(), lastFamilyNumber, familySequenceNumber, physicalDeviceName);

                        SQLBackupSet sqlBackupSet = builder.CreateBackupSet(lsnData, mediaFamilyHeader, backupFinishTime, machineName, databaseDataName,
                                                                                        backupSetName, databaseBackupType, position, backupSize);

                        sqlBackupSet.EncryptedSqlConnectionString = encryptedConnectionString;
                        sqlBackupSet.IsPasswordProtected = hasBackupPassword;
                        sqlBackupSet.IsMediaPasswordProtected = hasMediaPassword;

                        // Rows the builder rejects come back equal to SQLBackupSet.DefaultValue
                        // and are skipped.
                        if (sqlBackupSet != SQLBackupSet.DefaultValue) backupSetByMachine.Add(sqlBackupSet);
                    }
                }
            }

            return backupSetByMachine;
        }

        /// <summary>
        /// Returns true once CreateSQLConnection returns; a connection failure shows up as an
        /// exception from that call, not as false.
        /// </summary>
        public static bool TestSqlConnection(ISqlConnectionDataProvider sqlCredentials)
        {
            bool areCredentialsValid = false;

            using (var connection = SharedHelper.CreateSQLConnection(sqlCredentials.EncryptedSqlConnection))
            {
                areCredentialsValid = true;
            }

            return areCredentialsValid;
        }

        /// <summary>
        /// Gets the backupset referenced on SqlBackupSetObject.SourceFile
        /// </summary>
        /// <returns>
        /// whether the file is accessible, if the file isn't accessible it returns false, otherwise true. The useStagingPath
        /// variable is to let consumers of this method whether the database should be accessed directly from the network location or from the staging path.
        /// If the databse can be accessed directly from the network location the primary location is used. If the SQLServer user doesn't have the privilages to access
        /// It: e.g. Admin shared disabled in the SqlServer machine it returns true if the database is locally accessible on the dorvetro server to
        /// </returns>
        /// <param name="sqlCredentials">Credentials of the User that will check if its able to access a particular network location or Database</param>
        /// <param name="sqlBackupSet">Backup set that the function will check</param>
        /// <param name="useStagingPath">Whether the file cannot be accessed from sql for credential reasons and it's accessible from the current machine</param>
        public static bool ValidateFileAccessibility(ISqlConnectionDataProvider sqlCredentials, SQLBackupSet sqlBackupSet, out bool useStagingPath)
        {
            // The path is assigned inside the condition, so whichever path passed the check is the
            // one written back to SourceFile.
            string dbFilePath;
           
            // The mirrored path is tried only if the source path fails, and useStagingPath
            // reflects the last check made. Example: if the source is unreachable and the mirror
            // is visible only locally, SourceFile becomes the mirror and useStagingPath is true.
            if (CheckSqlBackupAccessibility(sqlCredentials, dbFilePath = sqlBackupSet.SourceFile, out useStagingPath) ||
                CheckSqlBackupAccessibility(sqlCredentials, dbFilePath = sqlBackupSet.MirroredBackupPath, out useStagingPath))
            {
                sqlBackupSet.SourceFile = dbFilePath;
                return true;
            }
            
            return false;
        }

        private static bool CheckSqlBackupAccessibility(ISqlConnectionDataProvider sqlCredentials, string sqlBakupPath, out bool useStagingPath)
        {
            // Set before the empty check, because an out parameter must be assigned on every
            // return path.
            useStagingPath = false;
            if (string.IsNullOrEmpty(sqlBakupPath))
                return false;

            bool canAccessDbThroughSql = HasAccessToTheFile(sqlCredentials, sqlBakupPath, CdbRestoreSourceType.BAK_FILE);
            // Staging is chosen only when SQL Server cannot see the file but this machine can.
            useStagingPath = !canAccessDbThroughSql && Melretro.IO.File.Helpers.FileExists(sqlBakupPath);

            return canAccessDbThroughSql || useStagingPath;
        }

        /// <summary>
        /// Every file must pass, so an empty list returns true. Any exception, including one from
        /// GetSqlServerInformation, is logged at verbose level and reported as false.
        /// </summary>
        public static bool ValidateFileAccessibility(ISqlConnectionDataProvider sqlCredentials, IList<string> bakFiles,
                                                     CdbRestoreSourceType sourceType = CdbRestoreSourceType.BAK_FILE)
        {
            try
            {
                foreach (var bakFile in bakFiles)
                {
                    if (!HasAccessToTheFile(sqlCredentials, bakFile, sourceType))
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Verbose(ex.Message);
                return false;
            }

            return true;
        }

        private static bool HasAccessToTheFile(ISqlConnectionDataProvider sqlCredentials, string bakFilePath,
            CdbRestoreSourceType sourceType = CdbRestoreSourceType.BAK_FILE)
        {
            // xp_fileexist returns the existence flag in its first column, which is read as the
            // result.
            var query = string.Format("EXEC MASTER.DBO.XP_FILEEXIST '{0}'", EscapeSqlLiteral(bakFilePath));

            // Starts as true, so no row or a value that does not parse as an integer counts as
            // present.
            bool fileExists = true;
            using (var sqlQuery = new SqlQuery(sqlCredentials, query))
            {
                if (sqlQuery.Read())
                {
                    int parsedInteger = 0;
                    if (int.TryParse(sqlQuery[0].ToString(), out parsedInteger))
                    {
                        // Zero means false, any other value means true
                        if (parsedInteger == 0)
                            fileExists = false;
                    }
                }
            }

            // Obtain a more specific error
            if (!fileExists && (sourceType == CdbRestoreSourceType.BAK_FILE || sourceType == CdbRestoreSourceType.SHAREPOINT_BACKUP))
            {
                // We'll try a RESTORE HEADER query
                try
                {
                    // For backup sources, a header read can succeed where xp_fileexist reports
                    // nothing, so it is used as a second test.
                    var headerQuery = string.Format(SqlHeaderQuery, EscapeSqlLiteral(bakFilePath));
                    using (var sqlQuery = new SqlQuery(sqlCredentials, headerQuery))
                    {
                        sqlQuery.Read();
                    }
                    fileExists = true; // If no exception is thrown, the file is accessible
                }
                catch (Exception ex)
                {
                    // If it is a media password exception, we don't want to return yet. We want to validate the connection to the shared folder with possible appended .bak
                    if (IsMediaPasswordException(ex))
                    {
                        // A media password failure still shows that SQL Server reached the file.
                        fileExists = true; // The file was found, the error of Media isn't relevant here
                    }
                    else
                    {
                        // Any other error returns false straight away and skips the server
                        // information query below.
                        return fileExists;
                    }
                }
            }

            // Runs an extra server query on every call that gets this far; its exceptions are not
            // caught here. MDF sources are reported unreachable on servers with cluster
            // limitations.
            var sqlServerInformation = GetSqlServerInformation(sqlCredentials);

            // Additional check to take cluster limitations into account
            if (sourceType == CdbRestoreSourceType.MDF_FILE && sqlServerInformation.HasClusterLimitations)
                fileExists = false;

            return fileExists;
        }

        /// <summary>
        /// A SqlException is logged, and the rows read before it are returned.
        /// </summary>
        public static List<string> GetCentralAdminContentDb(ISqlConnectionDataProvider sqlCredentials)
        {
            var listContentDb = new List<string>();

            try
            {
                using (var sqlQuery = new SqlQuery(sqlCredentials, SqlGetCentralAdminDb))
                {
                    while (sqlQuery.Read())
                    {
                        listContentDb.Add(sqlQuery[0].ToString());
                    }
                }
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se);
            }

            return listContentDb;
        }

        /// <summary>
        /// Only a value that parses to 1 counts as membership; no row, a non-numeric value or a
        /// SqlException all give false.
        /// </summary>
        public static bool IsDBOwner(ISqlConnectionDataProvider sqlCredentials)
        {
            var query = "SELECT IS_MEMBER('db_owner')";

            try
            {
                using (var sqlQuery = new SqlQuery(sqlCredentials, query))
                {
                    if (sqlQuery.Read())
                    {
                        int parsedInteger = 0;
                        if (int.TryParse(sqlQuery[0].ToString(), out parsedInteger))
                        {
                            return parsedInteger == 1;
                        }
                    }
                }
            }
            catch (SqlException se)
            {
                Logger.Instance.Error(se);
            }

            return false;
        }

        public static bool HasThisRole(ISqlConnectionDataProvider sqlCredentials, string role = "sysadmin")
        {
            // The role is escaped into the literal; the result is true only when IS_SRVROLEMEMBER
            // yields 1.
            var query = string.Format("SELECT IS_SRVROLEMEMBER('{0}') has_this_role", EscapeSqlLiteral(role));

            bool serverRole = false;

            try
            {
                using (var sqlQuery = new SqlQuery(sqlCredentials, query))
                {
                    if (sqlQuery.Read())
                    {
                        int parsedInteger = 0;
                        if (int.TryParse(sqlQuery[0].ToString(), out parsedInteger))
                        {
                            return parsedInteger == 1;
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                // The connection string is decrypted only to name the user and data source in the
                // error, which is logged and rethrown as a PBException.
                var sqlConnectionInfo = new SqlConnectionStringBuilder(EncryptionHelper.QuickDecrypt(sqlCredentials.EncryptedSqlConnection));
                var msg = string.Format(ErrorMessages._ErrorCheckingUserRole, sqlConnectionInfo.UserID, role, sqlConnectionInfo.DataSource, e.Message);
                Logger.Instance.Error(msg, e);
                throw new PBException(msg);
            }

            return serverRole;
        }

        /// <summary>
        /// The database name is decrypted before the emptiness checks. The user and password from
        /// the decrypted connection string are then passed to the drop-and-delete overload.
        /// </summary>
        public static void DeleteMountedDatabase(string encryptedSqlConnection, string encryptedSqlDatabaseName)
        {
            string databaseName = EncryptionHelper.QuickDecrypt(encryptedSqlDatabaseName);

            if (!string.IsNullOrEmpty(encryptedSqlConnection) && !string.IsNullOrEmpty(encryptedSqlDatabaseName))
            {
                var sqlConnectionInfo = new SqlConnectionStringBuilder(EncryptionHelper.QuickDecrypt(encryptedSqlConnection));

                var userName = sqlConnectionInfo.UserID;
                var password = sqlConnectionInfo.Password;

                DeleteMountedDatabase(sqlConnectionInfo.DataSource, databaseName, userName, password);
            }
            else
            {
                Logger.Instance.Warn(
                    string.Format("Cannot delete mounted content database, error while " +
                                  "trying to verify the Database connection to: {0}", databaseName));
            }
        }

        /// <summary>
        /// Removes a mounted content database from the SQL server of the connection string: detached (its files kept)
        /// when <paramref name="detachMountedDatabase"/> is set, otherwise dropped together with its files.
        /// </summary>
        public static void DeleteMountedDatabase(string sqlConnectionString, string dbName, bool detachMountedDatabase)
        {
            // With detach off, this falls through to the overload that drops the database and
            // deletes its files.
            var sqlConnectionInfo = new SqlConnectionStringBuilder(sqlConnectionString);
            if (!detachMountedDatabase)
            {
                DeleteMountedDatabase(sqlConnectionInfo.DataSource, dbName, sqlConnectionInfo.UserID, sqlConnectionInfo.Password);
                return;
            }
            try
            {
                using (SqlConnection sqlConnection = SharedHelper.BackupSQLConnection(sqlConnectionInfo.DataSource, sqlConnectionInfo.UserID, sqlConnectionInfo.Password, null))
                {
                    Logger.Instance.Debug(string.Format("Detach mounted content database: {0}\\{1}", sqlConnectionInfo.DataSource, dbName));
                    // The existence check makes this a no-op for a missing database. SINGLE_USER
                    // WITH ROLLBACK IMMEDIATE ends other sessions so the detach is not blocked.
                    // The name is escaped once as an N'' literal and once as a bracketed
                    // identifier.
                    new SqlCommand(string.Format("IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'{0}') " +
                      "BEGIN ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC master.dbo.sp_detach_db @dbname = N'{0}'; END",
                      EscapeSqlLiteral(dbName), EscapeSqlIdentifier(dbName)), sqlConnection).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Detach failures are logged, not thrown.
                Logger.Instance.Warn(string.Format("Cannot detach mounted content database: {0}\\{1}", sqlConnectionInfo.DataSource, dbName), ex);
            }
        }

        public static void DeleteMountedDatabase(string sqlServerName, string dbName, string dbUserName,
                                                 string dbUserPassword)
        {
            string serverName;
            // The file list must be read before the DROP, because the database's rows in
            // sys.master_files are gone once it is dropped.
            var files = GetSQLDatabaseFiles(sqlServerName, dbName, dbUserName, dbUserPassword, out serverName);
            try
            {
                using (SqlConnection sqlConnection = SharedHelper.BackupSQLConnection(sqlServerName, dbUserName, dbUserPassword, null))
                {
                    Logger.Instance.Debug(string.Format("Delete mounted content database: {0}\\{1}", sqlServerName, dbName));
                    // Same guard and single-user switch as the detach overload, but DROP DATABASE
                    // is used instead of sp_detach_db.
                    new SqlCommand(string.Format("IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'{0}') " +
                      "BEGIN ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{1}]; END",
                      EscapeSqlLiteral(dbName), EscapeSqlIdentifier(dbName)), sqlConnection).ExecuteNonQuery();
                }

                //remove the mounted content database files
                foreach (var file in files)
                {
                    var mdfFile = file;

                    // Verify if the path is an UNC path
                    if (!SharedHelper.PathIsUNC(file))
                    {
                        //Map the path to an UNC path
                        mdfFile = file.Replace(":", "$");
                        // Turns a local path into an admin-share UNC path on the SQL machine.
                        // Example: C:\Data\db.mdf becomes C$\Data\db.mdf and then
                        // \\SRV\C$\Data\db.mdf, where SRV is the name read from the server.
                        mdfFile = @"\\" + serverName + @"\" + mdfFile;
                    }

                    Melretro.IO.File.Helpers.DeleteFile(mdfFile);
                }
            }
            catch (Exception ex)
            {
                // Errors from the drop or from any file deletion are logged. Files after the one
                // that failed are not deleted, because the exception leaves the loop.
                Logger.Instance.Warn(string.Format("Cannot delete mounted content database: {0}\\{1}", sqlServerName, dbName), ex);
            }
        }

        /// <summary>
        /// serverName starts as the given server and is replaced by the physical NetBIOS name from
        /// each row read. If the query fails or returns nothing, it keeps the given name and the
        /// list is empty.
        /// </summary>
        private static List<string> GetSQLDatabaseFiles(string sqlServerName, string dbName, string sqlUserName, string sqlUserPassword, out string serverName)
        {
            var listFiles = new List<string>();
            serverName = sqlServerName;

            try
            {
                using (SqlConnection sqlConnection = SharedHelper.BackupSQLConnection(sqlServerName, sqlUserName, sqlUserPassword, null))
                {
                    var sqlCmd = new SqlCommand(string.Format("SELECT CONVERT(CHAR(100), SERVERPROPERTY('ComputerNamePhysicalNetBIOS')) as serverName, physical_name FROM sys.master_files mf INNER JOIN sys.[databases] d" +
                        "  ON mf.[database_id] = d.[database_id]" +
                        "  WHERE d.[name] = '{0}'", EscapeSqlLiteral(dbName)), sqlConnection);

                    using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            string dbFilePath = sqlDataReader["physical_name"].ToString();
                            serverName = sqlDataReader["serverName"].ToString();

                            if (!string.IsNullOrEmpty(dbFilePath)) listFiles.Add(dbFilePath);
                        }
                    }
                }
            }
            catch (Exception ioe)
            {
                Logger.Instance.Warn(string.Format("Error retrieving delete mounted content database file location: {0}\\{1}", sqlServerName, dbName), ioe);
            }

            return listFiles;
        }

        public static SQLServerInformation GetSqlServerInformation(ISqlConnectionDataProvider sqlCredential)
        {
            SQLServerInformation sqlInformation = null;
            const string sqlDatabaseQuery =
                "select SERVERPROPERTY('IsClustered') as IsClustered, SERVERPROPERTY('ComputerNamePhysicalNetBIOS') as ServerName, SERVERPROPERTY('productversion') as sqlversion";

            using (SqlQuery query = new SqlQuery(sqlCredential, sqlDatabaseQuery))
            {
                if (query.Read())
                {
                    // A non-zero IsClustered value marks the instance as clustered, which also
                    // triggers the shared-drive query.
                    var isClustered = query.GetValue<int>("IsClustered") != 0;
                    var sqlServerName = query.GetValue<string>("ServerName");
                    var sqlVersion = query.GetValue<string>("sqlversion");

                    sqlInformation = new SQLServerInformation(sqlServerName, sqlVersion, isClustered);

                    // Additional check for cluster restore limitations
                    if (isClustered)
                        RetrieveClusterDrives(sqlCredential, sqlInformation.ClusterDrives);
                }
            }

            try
            {
                //Get CLICONFG value of the local server
                sqlInformation.Cliconfg = ReadSqlAliasRegistryKey("SOFTWARE\\Microsoft\\MSSQLServer\\Client\\ConnectTo", sqlCredential.SqlInstanceName, false);
            }
            catch (PBException e)
            {
                var errMg = string.Format("Unable to read clicong value from the local server {0} ", Environment.MachineName);
                Logger.Instance.Warn(errMg, e);
            }

            return sqlInformation;
        }

        /// <summary>
        /// Gets a list of the drives used my a MS-SQL Server instance. This is needed for SQL clusters.
        /// </summary>
        private static void RetrieveClusterDrives(ISqlConnectionDataProvider sqlCredentials, IList<string> clusterDrives)
        {
            // Lists the shared drives of the cluster and appends them to the caller's list.
            const string query = "SELECT [DriveName] FROM [master].[sys].[dm_io_cluster_shared_drives]";
            using (SqlQuery sqlQuery = new SqlQuery(sqlCredentials, query))
            {
                while (sqlQuery.Read())
                {
                    clusterDrives.Add(sqlQuery.GetValue<string>("DriveName"));
                }
            }
        }

        /// <summary>
        /// Returns the second comma-separated part of the registry value, upper-cased. Example:
        /// "DBMSSOCN,host\inst,1433" gives "HOST\INST". A missing key or value gives null, and a
        /// value without a comma fails and is rethrown as a PBException.
        /// </summary>
        public static string ReadSqlInstanceRegistryKey(string registryPath, string sqlAlias)
        {
            try
            {
                string host = null;

                using (RegistryKey sqlClusterRegistry = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (sqlClusterRegistry != null)
                    {
                        object sqlServerNameResult = sqlClusterRegistry.GetValue(sqlAlias);

                        if (sqlServerNameResult != null)
                        {
                            host = sqlServerNameResult.ToString();
                            host = host.Split(',')[1].ToUpper();
                        }
                    }
                }

                return host;
            }
            catch (Exception ex)
            {
                throw new PBException(string.Format("Could not parse SQL instance {0} because of: {1}", sqlAlias, ex.Message), ex);
            }
        }

        /// <summary>
        /// With parsing on, the alias goes through ResolveSQLAlias, the port is cut off, the
        /// instance name is removed, the host is resolved through DNS and the result is
        /// upper-cased. Example: "DBMSSOCN,sql01\inst,1433" becomes "sql01\inst,1433", then
        /// "sql01\inst", then "sql01", and finally the resolved name in upper case.
        /// </summary>
        public static string ReadSqlAliasRegistryKey(string registryPath, string sqlAlias, bool parseServerName = true)
        {
            try
            {
                string host = null;

                using (RegistryKey sqlClusterRegistry = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (sqlClusterRegistry != null)
                    {
                        object sqlServerNameResult = sqlClusterRegistry.GetValue(sqlAlias);

                        if (sqlServerNameResult != null)
                        {
                            host = sqlServerNameResult.ToString();
                            Logger.Instance.Debug(string.Format("SQL alias registry string: {0}", host));
                            host = ResolveSQLAlias(host);
                            if (parseServerName)
                            {
                                // Removing the port if exists
                                host = host.Split(',')[0];

                                // Removing the SQL Instance name. Parsing to get the full Hostname
                                host = SharedHelper.GetComputerNameFromDns(host.Split('\\')[0]);
                                host = host.ToUpper();
                                Logger.Instance.Debug(string.Format("SQL Alias {0} resolved to server: {1}", sqlAlias, host));
                            }
                        }
                    }
                }

                return host;
            }
            catch (Exception ex)
            {
                throw new PBException(string.Format("Could not parse SQL alias {0} because of: {1}", sqlAlias, ex.Message), ex);
            }

        }

        /// <summary>
        /// Takes the second comma-separated part and appends the third only when it parses as an
        /// integer. Example: "x,y,1433" gives "y,1433", while "x,y,abc" gives "y". A value with no
        /// comma throws.
        /// </summary>
        private static string ResolveSQLAlias(string registryValue)
        {
            string[] arrRegValue = registryValue.Split(',');
            string dbServerAddress = arrRegValue[1];

            int port = 0;
            if (arrRegValue.Length > 2 && int.TryParse(arrRegValue[2], out port))
            {
                dbServerAddress = string.Format("{0},{1}", arrRegValue[1], arrRegValue[2]);
            }

            return dbServerAddress;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal, for example O'Neil
        /// becomes O''Neil; null passes through unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets for use inside [ ] identifiers, for example a]b becomes a]]b,
        /// which is written as [a]]b].
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }
    }
}
