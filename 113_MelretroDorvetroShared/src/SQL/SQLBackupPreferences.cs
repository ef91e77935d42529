/*
 * Keeps SQL Server backup and restore data: password preferences, backup sets read from backup
 * history, and the connection details of a server. Passwords and connection strings are held in
 * encrypted form through EncryptionHelper and are decrypted only when an SQL clause is built. Each
 * SQLBackupSet links to at most one parent set; UpdateDependency, attached to a BackupSetBuilder
 * event, matches candidates from a shared BackupSetHistory by database name, type and LSN. Once
 * linked, a set can list its restore chain, gather its backup files and validate that the chain
 * and its media family are complete.
 */
using Melretro.Dorvetro.Shared.Encryption;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// SQL backup preferences.
    /// </summary>
    [Serializable]
    public class SQLBackupPreferences
    {
        /// <summary>
        /// Password kinds form a bit mask: Password and MediaPassword can be combined, so 3 means
        /// both, as in the default of BuildBackupSetSecurityParams.
        /// </summary>
        public const int UnknownPasswordType = -1;
        public const int NoPassword = 0;
        public const int Password = 1;
        public const int MediaPassword = 2;

        #region Fields
        /// <summary>
        /// Both password fields hold the encrypted text, or null when the constructor got an empty
        /// value.
        /// </summary>
        private readonly string m_Password;
        private readonly string m_MediaPassword;
        private readonly string m_PreferedLocation;
        private SQLBackupSet m_SqlBackupSet;
        #endregion

        #region Properties      
        public string PreferedLocation
        {
            get { return m_PreferedLocation; }
        }

        public SQLBackupSet SqlBackupSet
        {
            get { return m_SqlBackupSet; }
            set { m_SqlBackupSet = value; }
        }

        /// <summary>
        /// Adds each password that exists and whose bit is set in passwordType. With both present
        /// the text is " MEDIAPASSWORD='m', PASSWORD='p' " and the last space is cut. With only the
        /// media password the trailing comma is cut instead, giving " MEDIAPASSWORD='m'". With
        /// neither, the lone space is cut and the result is empty.
        /// </summary>
        public string BuildBackupSetSecurityParams(int passwordType = 3)
        {
            var sqlParams = " ";
            sqlParams += this.GetPasswordasSQLParam(" MEDIAPASSWORD='{0}',", passwordType, MediaPassword, this.m_MediaPassword);
            sqlParams += this.GetPasswordasSQLParam(" PASSWORD='{0}' ", passwordType, Password, this.m_Password);
            return sqlParams.Substring(0, sqlParams.Length - 1);
        }

        /// <summary>
        /// Returns the template filled with the decrypted value, quotes doubled, only when the
        /// value exists and all bits of type are in selectedOption; otherwise returns an empty
        /// string.
        /// </summary>
        string GetPasswordasSQLParam(string template, int selectedOption, int type, string encryptedValue)
        {
            if(string.IsNullOrEmpty(encryptedValue))
                return string.Empty;

            if ((selectedOption & type) == type)
                return string.Format(template, (EncryptionHelper.QuickDecrypt(encryptedValue) ?? string.Empty).Replace("'", "''"));
           
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Encrypts each non-empty password at once, so the plain text is not kept in the object.
        /// </summary>
        public SQLBackupPreferences(string password, string mediaPassword, string preferedLocation = "", SQLBackupSet sqlBackupSet = null)
        {
            if (!string.IsNullOrEmpty( password))
                m_Password = EncryptionHelper.QuickEncrypt(password);

            if (!string.IsNullOrEmpty(mediaPassword))
                m_MediaPassword = EncryptionHelper.QuickEncrypt(mediaPassword);

            m_PreferedLocation = preferedLocation;
            m_SqlBackupSet = sqlBackupSet;
        }
    }
}

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Hold next backup set of a set of backup files.
    /// </summary>
    [Serializable]
    public sealed class SQLBackupSet : EventArgs, ISqlDatabaseBackup
    {
        #region backup set constants

        /// <summary>
        /// Type codes matching the letters used in the backupset.type filter; Type is compared
        /// against them by exact string match.
        /// </summary>
        public const string SQLDifferential = "I";
        public const string SQLFull = "D";
        public const string SQLLog = "L";

        #endregion

        #region fields

        readonly Guid m_Id;
        MediaFamilyHeader m_FamilyHeader;
        readonly LSNData m_LsnData;
        /// <summary>
        /// Parent set needed before this one can be restored; null for a full backup or for a set
        /// whose parent has not been found.
        /// </summary>
        SQLBackupSet m_Dependency;
        /// <summary>
        /// Other files of the same media family, one per distinct family sequence; mirrors are
        /// recorded as paths, not as members.
        /// </summary>
        readonly List<SQLBackupSet> m_MediaFamilyMembers;

        #endregion

        #region properties

        /// <summary>
        /// Backupset password protection
        /// </summary>
        internal bool IsPasswordProtected
        {
            get;
            set;
        }

        /// <summary>
        /// Media family password protection
        /// </summary>
        internal bool IsMediaPasswordProtected
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether backupset password is protected or a dependency needs a password.
        /// </summary>
        public bool RequirePasswordForRestore
        {
            // Walks up the dependency chain, so a set needs a password if it or any set it depends
            // on is protected.
            get
            {
                if (m_Dependency != null)
                    return IsPasswordProtected || m_Dependency.RequirePasswordForRestore;

                return IsPasswordProtected;
            }
        }

        /// <summary>
        /// Indicates whether media family password is protected or a dependency needs a password.
        /// </summary>
        public bool RequireMediaPasswordForRestore
        {
            get
            {
                if (m_Dependency != null)
                    return IsMediaPasswordProtected || m_Dependency.RequireMediaPasswordForRestore;

                return IsMediaPasswordProtected;
            }
        }

        #region Implementation of ISqlDatabaseBackup

        /// <summary>
        /// Backup set id.
        /// </summary>
        public Guid Id
        {
            get { return m_Id; }
        }

        /// <summary>
        /// Database name.
        /// </summary>
        public string DatabaseName
        {
            get;
            internal set;
        }

        /// <summary>
        /// Backup set name.
        /// </summary>
        public string Name
        {
            get;
            internal set;
        }

        /// <summary>
        /// Backup set type.
        /// </summary>
        public string Type
        {
            get;
            internal set;
        }

        /// <summary>
        /// Media family header data.
        /// </summary>
        internal MediaFamilyHeader MediaFamilyHeader
        {
            get { return m_FamilyHeader; }
        }

        /// <summary>
        /// Backup file locator
        /// </summary>
        public string MirroredBackupPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Backup finish date.
        /// </summary>
        public DateTime FinishDate
        {
            get;
            internal set;
        }

        /// <summary>
        /// Backup position in file.
        /// </summary>
        public Int32 Position
        {
            get;
            internal set;
        }

        /// <summary>
        /// Backup sql server connection string.
        /// </summary>
        public string EncryptedSqlConnectionString
        {
            get;
            internal set;
        }

        /// <summary>
        /// Server name.
        /// </summary>
        public string ServerNetBiosName
        {
            get;
            internal set;
        }

        /// <summary>
        /// SQL database backup type.
        /// </summary>
        public SQLBackupType SQLBackupType
        {
            // Anything that is neither 'I' nor 'D', including an empty Type, is reported as a
            // transaction log.
            get
            {
                if (IsDifferential)
                    return SQLBackupType.Differential;

                if (IsFull)
                    return SQLBackupType.Full;

                return SQLBackupType.TransactionLog;
            }
        }

        /// <summary>
        /// Packs the two flags into the SQLBackupPreferences bit mask: media protection gives 2,
        /// set protection gives 1, and both give 3. The setter unpacks the same bits.
        /// </summary>
        public int PasswordType
        {
            get
            {
                return (this.IsMediaPasswordProtected ? SQLBackupPreferences.MediaPassword : SQLBackupPreferences.NoPassword) | (this.IsPasswordProtected ? SQLBackupPreferences.Password : SQLBackupPreferences.NoPassword);
            }
            internal set
            {
                this.IsMediaPasswordProtected = (value & SQLBackupPreferences.MediaPassword) == SQLBackupPreferences.MediaPassword;
                this.IsPasswordProtected = (value & SQLBackupPreferences.Password) == SQLBackupPreferences.Password;
            }
        }

        /// <summary>
        /// List that represents dependencies between backup sets for the selected one (this).
        /// </summary>
        /// <returns>Ordered list of backup sets.</returns>
        public List<ISqlDatabaseBackup> GetBackupSetList()
        {
            // Collects this set and each ancestor, then reverses the list so restore order starts
            // at the root: for log → differential → full the result is full, differential, log.
            var backupSetOrdered = new List<ISqlDatabaseBackup>();
            var dependency = m_Dependency;
           
            backupSetOrdered.Add(this);
            while (dependency != null)
            {
                backupSetOrdered.Add(dependency);
                dependency = dependency.m_Dependency;
            }

            backupSetOrdered.Reverse();

            return backupSetOrdered;
        }

        /// <summary>
        /// Backup file source.
        /// </summary>
        public string SourceFile
        {
            get { return m_FamilyHeader.BackupPath; }
            set { m_FamilyHeader.BackupPath = value; }
        }

        /// <summary>
        /// Backup size
        /// </summary>
        public decimal Size
        {
            get;
            internal set;
        }

        #endregion

        /// <summary>
        /// LSN data.
        /// </summary>
        public LSNData LsnData
        {
            get { return m_LsnData; }
        }

        /// <summary>
        /// Dependency.
        /// </summary>
        public SQLBackupSet Dependency
        {
            get { return m_Dependency; }
        }

        /// <summary>
        /// Root dependency.
        /// </summary>
        public SQLBackupSet MasterDependency
        {
            // Follows the chain to its root and returns the root only if it is a full backup,
            // otherwise DefaultValue, so a chain without a full base yields the sentinel.
            get { return m_Dependency == null ? IsFull ? this : DefaultValue : m_Dependency.MasterDependency; }
        }

        /// <summary>
        /// Media family list.
        /// </summary>
        public List<SQLBackupSet> MediaFamilyMembers
        {
            get { return m_MediaFamilyMembers; }
        }

        #endregion

        #region constructor

        /// <summary>
        /// Default initialization.
        /// </summary>
        SQLBackupSet()
        {
            // Private constructor used only for DefaultValue; it leaves the family header and
            // member list null.
            m_Id = Guid.Empty;
            m_LsnData = null;
            DatabaseName = string.Empty;
            Name = string.Empty;
            Type = string.Empty;
            Size = decimal.MinValue;
        }

        /// <summary>
        /// Each set gets a new Guid, so two sets built from the same header still have different
        /// ids.
        /// </summary>
        public SQLBackupSet(LSNData lsnData, MediaFamilyHeader familyHeader)
        {
            m_Id = Guid.NewGuid();
            m_LsnData = lsnData;
            m_FamilyHeader = familyHeader;
            m_MediaFamilyMembers = new List<SQLBackupSet>();
        }

        #endregion

        #region public methods

        /// <summary>
        /// A set with the same family sequence as this one or one of its members is a mirror copy.
        /// Its path is stored as MirroredBackupPath on the matching set and it is not added,
        /// keeping one member per sequence.
        /// </summary>
        public void AddFamilyMember(SQLBackupSet backupSet)
        {
            //Mirrored file?
            if (this.m_FamilyHeader.FamilySequence == backupSet.m_FamilyHeader.FamilySequence)
            {
                MirroredBackupPath = backupSet.MediaFamilyHeader.BackupPath;
                return;
            }

            var familyMember = this.m_MediaFamilyMembers.FirstOrDefault(b =>
                b.MediaFamilyHeader.FamilySequence == backupSet.MediaFamilyHeader.FamilySequence);

            //Mirrored file?
            if (familyMember != null)
                familyMember.MirroredBackupPath = backupSet.MediaFamilyHeader.BackupPath;
            else
                m_MediaFamilyMembers.Add(backupSet);
        }

        public bool IsFull
        {
            get { return string.Equals(Type, SQLFull); }
        }

        public bool IsTransacctionLog
        {
            get { return string.Equals(Type, SQLLog); }
        }

        public bool IsDifferential
        {
            get { return string.Equals(Type, SQLDifferential); }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Find the next backup on mediafamily
        /// </summary>
        internal void UpdateDependency(object sender, BackupSetHistory backupSetHistory)
        {
            // Detaches itself from the builder's event once this set is full or already linked,
            // since it then needs no further matching.
            var builder = sender as BackupSetBuilder;

            if (IsFull || m_Dependency != null)
            {
                builder.DependencyHandler -= UpdateDependency;
                return;
            }

            // Differentials are skipped as candidates because only a full or log set can be a
            // parent.
            foreach (var history in backupSetHistory.BackupsList.Where(h => this != h && !h.IsDifferential))
            {
                // After a match the list may change, so the method returns at once: the Where
                // enumeration over the same list cannot continue after a Remove. A matched
                // differential leaves the history, and a log parent of a log leaves so later calls
                // no longer offer it. A full parent stays in the list.
                if (UpdateDependency(builder, history))
                {
                    if (IsDifferential)
                        backupSetHistory.BackupsList.Remove(this);
                    else if (Dependency.IsTransacctionLog)
                        backupSetHistory.BackupsList.Remove(Dependency);
                    else
                        break;

                    return;
                }
            }
        }

        public IList<string> MediaFamilyFiles
        {
            get
            {
                // Lists this set's own file first, followed by each member's file; mirror paths
                // are not included.
                IList<string> listFamilyFiles = new List<string>();

                listFamilyFiles.Add(this.m_FamilyHeader.BackupPath);

                foreach (SQLBackupSet backupSet in this.m_MediaFamilyMembers)
                {
                    listFamilyFiles.Add(backupSet.m_FamilyHeader.BackupPath);
                }

                return listFamilyFiles;
            }
        }

        /// <summary>
        /// Joins the member files with ";". It then adds either this file alone or, when there is a
        /// parent, this file only if it differs from the parent's, followed by the parent's files,
        /// found recursively. The final ";" is trimmed. A log in b.bak over a full in a.bak gives
        /// "b.bak;a.bak"; both in a.bak give "a.bak".
        /// </summary>
        public string GetDatabaseFiles()
        {
            StringBuilder sourceFiles = new StringBuilder();
            foreach (SQLBackupSet backupSet in this.m_MediaFamilyMembers)
            {
                sourceFiles.Append(backupSet.m_FamilyHeader.BackupPath);
                sourceFiles.Append(";");
            }
            
            if(this.m_Dependency != null)
            {
                if(this.m_Dependency.m_FamilyHeader.BackupPath != this.m_FamilyHeader.BackupPath)
                {
                    sourceFiles.Append(this.m_FamilyHeader.BackupPath);
                    sourceFiles.Append(";");
                }

                sourceFiles.Append(this.m_Dependency.GetDatabaseFiles());
                sourceFiles.Append(";");
            }
            else
            {
                sourceFiles.Append(this.m_FamilyHeader.BackupPath);
                sourceFiles.Append(";");
            }

            sourceFiles = sourceFiles.Remove(sourceFiles.Length - ";".Length, ";".Length);

            return sourceFiles.ToString();
        }

        /// <summary>
        /// A differential needs a full parent and a log needs some parent, whose own validation
        /// result is kept. Then this set's media family is checked, and family messages are
        /// appended with a leading newline.
        /// </summary>
        public string ValidateBackupSet()
        {
            string validationResult = string.Empty;

            if (IsDifferential)
            {
                if (m_Dependency == null || !m_Dependency.IsFull)
                    return ErrorMessages._ErrorMissingSQLFullBackup;
            }
            if (IsTransacctionLog)
            {
                if (m_Dependency == null)
                    return ErrorMessages._ErrorMissingSQLFullTLogBackup;

                validationResult = m_Dependency.ValidateBackupSet();
            }
            
            // FamilyCount must equal this file plus its members; otherwise the family is reported
            // incomplete and the slot check is skipped.
            if (this.m_FamilyHeader.FamilyCount != (1 + this.m_MediaFamilyMembers.Count))
            {
                validationResult += "\n" + string.Format(ErrorMessages._ErrorMediaFamilyIncomplete, this.Name);
                return validationResult;
            }

            // Marks each family sequence as seen, treating sequences as 1-based, so they must lie
            // in 1..FamilyCount; any unmarked slot means a missing file. With FamilyCount 2, this
            // set at sequence 2 and a member at 1, both slots are set.
            bool[] validFamilyMembers = new bool[this.m_FamilyHeader.FamilyCount];
            validFamilyMembers[this.m_FamilyHeader.FamilySequence - 1] = true;
            foreach (SQLBackupSet backupSet in this.m_MediaFamilyMembers)
            {          
                validFamilyMembers[backupSet.m_FamilyHeader.FamilySequence - 1] = true;
            }

            bool isValidMediaFamily;
            isValidMediaFamily = validFamilyMembers.Any(c => !c);

            if (isValidMediaFamily)
                validationResult += "\n" + string.Format(ErrorMessages._ErrorMediaFamilyIncomplete, this.Name);

            return validationResult;
        }

        /// <summary>
        /// Tests one candidate parent and stores it on success. Database names must match ignoring
        /// case, and a differential accepts only a full whose first or checkpoint LSN equals its
        /// database LSN.
        /// </summary>
        private bool UpdateDependency(BackupSetBuilder sender, SQLBackupSet dependency)
        {
            if (!DatabaseName.Equals(dependency.DatabaseName, StringComparison.CurrentCultureIgnoreCase))
                return false;

            if (IsDifferential && !dependency.IsFull)
                return false;

            if (dependency.IsFull)
            {
                if (IsDifferential && dependency.m_LsnData.IsBackupSetLSNParent(m_LsnData))
                {
                    this.m_Dependency = dependency;
                    return true;
                }

                // A log follows a full when the full's last LSN falls inside the log's range: a
                // full LastLsn of 100 with a log FirstLsn of 90 and LastLsn of 150 matches.
                if (IsTransacctionLog &&
                    LsnData.FirstLsn < dependency.LsnData.LastLsn && LsnData.LastLsn >= dependency.LsnData.LastLsn)
                {
                    this.m_Dependency = dependency;
                    return true;
                }
            }
            
            // A log follows another log only when their LSNs are contiguous, with the parent's
            // LastLsn equal to this set's FirstLsn.
            if (IsTransacctionLog && dependency.IsTransacctionLog
                && dependency.LsnData.LastLsn == LsnData.FirstLsn)
            {
                this.m_Dependency = dependency;
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Shared sentinel returned by MasterDependency when no full root exists; it has an empty
        /// Id and no header or members.
        /// </summary>
        public static readonly SQLBackupSet DefaultValue = new SQLBackupSet();
    }
}

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Sql connection builder
    /// </summary>
    [Serializable]
    public class SqlConnectionBuilder : ISqlConnectionDataProvider
    {
        readonly string sqlConnectionString;
        readonly string sqlInstanceName;
        readonly string userName;
        readonly bool usesSqlAuthentication;

        public string SqlInstanceName
        {
            get { return sqlInstanceName; }
        }

        public string UserName
        {
            get { return userName; }
        }

        /// <summary>
        /// With an empty password the connection uses integrated security; with a password it uses
        /// SQL authentication. The built string is stored encrypted, and the plain password is not
        /// kept in a field.
        /// </summary>
        public SqlConnectionBuilder(string server, string user, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                UserID = user,
                Password = password,
                IntegratedSecurity = string.IsNullOrEmpty(password)
            };

            this.sqlConnectionString = EncryptionHelper.QuickEncrypt(builder.ToString());
            this.sqlInstanceName = server;
            this.userName = user;
            this.usesSqlAuthentication = !string.IsNullOrEmpty(password);
        }

        /// <summary>
        /// Parses the text with SqlConnectionStringBuilder and reuses the constructor below.
        /// </summary>
        public SqlConnectionBuilder(string connectionString)
            : this(new SqlConnectionStringBuilder(connectionString))
        {
        }

        public SqlConnectionBuilder(SqlConnectionStringBuilder connectionBuilder)
        {
            // UsesSqlAuthentication is inferred from whether the parsed string carries a password.
            this.sqlConnectionString = EncryptionHelper.QuickEncrypt(connectionBuilder.ToString());
            this.sqlInstanceName = connectionBuilder.DataSource;
            this.userName = connectionBuilder.UserID;
            this.usesSqlAuthentication = !string.IsNullOrEmpty(connectionBuilder.Password);
        }
   
        public string EncryptedSqlConnection
        {
            get { return this.sqlConnectionString; }
        }

        public bool UsesSqlAuthentication
        {
            get { return this.usesSqlAuthentication; }
        }
    }
}
