/*
 * Groups database backup volumes into backup sets and links each new set to a shared history.
 * CreateBackupSet builds a SQLBackupSet, then UpdateFamilyMasterSet files it by media family,
 * database, type and finish time. A set that lands on an occupied slot is added to that slot's
 * master, and the default value is returned. Any other set gets a BackupSetHistory looked up by
 * LSN, is appended to it, subscribes to DependencyHandler and then receives that history. Both
 * dictionaries last as long as the builder, so call order matters: a full set processed after sets
 * under the same LSN clears them from the shared list.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Encryption;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Class that enables combining psuedo-temporal components of different backups into SQLBackupSet.
    /// </summary>
    public class BackupSetBuilder
    {
        #region Instance Fields

        /// <summary>
        /// Keys are FirstLsn for full sets and DatabaseLsn for all others, so a full set and the
        /// sets that carry its LSN meet in one history.
        /// </summary>
        private readonly IDictionary<Decimal, BackupSetHistory> m_BackupSetHistoryByLSN;
        /// <summary>
        /// Four levels: media family id, database name, backup type, finish date. Each leaf is the
        /// first set seen for that combination and acts as the master.
        /// </summary>
        private readonly IDictionary<String, IDictionary<String, IDictionary<String, IDictionary<DateTime, SQLBackupSet>>>> m_BackupSetFamilyHistory;
        private readonly IList<String> m_ContentDatabases;
        private readonly String m_SqlConnectionString;

        #endregion

        #region Instance Properties

        internal IList<String> ContentDatabases
        {
            get
            {
                return m_ContentDatabases;
            }
        }

        internal String SqlConnectionString
        {
            get
            {
                // Decrypts on every read; only the encrypted form is kept in the field.
                return EncryptionHelper.QuickDecrypt(m_SqlConnectionString);
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Every set that is not a family member subscribes and never unsubscribes, so each raise
        /// reaches all of them.
        /// </summary>
        internal event EventHandler<BackupSetHistory> DependencyHandler;
        #endregion

        #region Contructor
        /// <summary>
        /// Initializes a new instance of the <see cref="BackupSetBuilder"/> class.
        /// </summary>
        /// <param name="encryptedSqlConnectinoString">The encrypted SQL connection string to be used to perform supplemental data retrievals against the source SQL Server instance.</param>
        public BackupSetBuilder(String encryptedSqlConnectinoString) : this(encryptedSqlConnectinoString, new List<String>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupSetBuilder"/> class.
        /// </summary>
        /// <param name="encryptedSqlConnectionString">The encrypted SQL connection string to be used to perform supplemental data retrievals against the source SQL Server instance.</param>
        /// <param name="contentDatabases">A string list of current version SharePoint content database names.</param>
        public BackupSetBuilder(String encryptedSqlConnectionString, IList<String> contentDatabases)
        {
            m_BackupSetHistoryByLSN = new Dictionary<Decimal, BackupSetHistory>();
            m_BackupSetFamilyHistory = new Dictionary<String, IDictionary<String, IDictionary<String, IDictionary<DateTime, SQLBackupSet>>>>();

            m_SqlConnectionString = encryptedSqlConnectionString;
            // The list is stored by reference; the single-argument constructor supplies an empty
            // one.
            m_ContentDatabases = contentDatabases;
        }
        #endregion

        #region Instance Methods
        /// <summary>Generates and returns SQLBackupSet, based on provided parameters.</summary>
        /// <param name="lsnData">SQL Server backup log sequence number (LSN) value for the current backup.</param>
        /// <param name="familyHeader">Backup media (physical or logical - redundant backup) volume header details.</param>
        /// <param name="dateTime">SQL Server backup completion date.</param>
        /// <param name="serverName">NetBIOS name of the machine where the SQL Server is installed.</param>
        /// <param name="databaseName">SQL Server source database name.</param>
        /// <param name="name">Name of the backup.</param>
        /// <param name="type">Type of backup - Full, differential or a log file.</param>
        /// <param name="position">Positional value of the backup media volume.</param>
        /// <param name="size">Full size of the backup.</param>
        /// <returns>SQLBackupSet with the provided parameters.</returns>
        public SQLBackupSet CreateBackupSet(LSNData lsnData, MediaFamilyHeader familyHeader, DateTime dateTime, String serverName, String databaseName, String name, String type, Int32 position, Decimal size)
        {
            // Create backup set with provided data
            SQLBackupSet backupSet = new SQLBackupSet(lsnData, familyHeader);
            backupSet.FinishDate = dateTime;
            backupSet.DatabaseName = databaseName;
            backupSet.Name = name;
            backupSet.Type = type;
            backupSet.Position = position;
            backupSet.Size = size;
            backupSet.ServerNetBiosName = serverName;

            //Update & retrieve relevant information
            if (UpdateFamilyMasterSet(backupSet, familyHeader.Id))
            { // Backup set is member of pre-existing backup set family, no additional action required
                // Example: two volumes of one family for database A, type full, with the same
                // finish time. The first is filed as master and returned; the second is added to
                // it, and this default value is returned instead.
                return SQLBackupSet.DefaultValue;
            }

            // Not a member of backup set family, retrieve history set based on existing backup information
            BackupSetHistory history = GetBackupSetHistory(backupSet);

            // If current backup is full, there is no point in adding history to backups
            if (backupSet.IsFull)
            {
                // A full set starts a new chain, so sets collected earlier under the same LSN are
                // dropped from the list.
                history.BackupsList.Clear();
            }

            // Add current back up to the history
            history.BackupsList.Add(backupSet);
            // Subscribing just before the raise means the event is never null at that point. The
            // raise also reaches every set subscribed by earlier calls, each receiving this
            // history.
            DependencyHandler += backupSet.UpdateDependency;

            // Update combined dependency tree starting with the current backup set
            DependencyHandler.Invoke(this, history);

            return backupSet;
        }

        /// <summary>Check to see if this is current family member, if so, add to it and return TRUE, otherwise create new family and return FALSE</summary>
        /// <param name="backupSet">SQLBackupSet newly created for the backup media volume</param>
        /// <param name="familyId">Identifier of the backup media family to which this backup media volume belongs</param>
        private Boolean UpdateFamilyMasterSet(SQLBackupSet backupSet, String familyId)
        {
            // Retrieve history by media family id
            IDictionary<String, IDictionary<String, IDictionary<DateTime, SQLBackupSet>>> mediaFamilyHistory;
            // Each level is created on first use, so the Add calls never meet an existing key.
            if (!m_BackupSetFamilyHistory.TryGetValue(familyId, out mediaFamilyHistory))
            { // Create new, if does not exist
                mediaFamilyHistory = new Dictionary<String, IDictionary<String, IDictionary<DateTime, SQLBackupSet>>>();
                m_BackupSetFamilyHistory.Add(familyId, mediaFamilyHistory);
            }

            // Retrieve history records by database name
            IDictionary<String, IDictionary<DateTime, SQLBackupSet>> databaseNameHistory;
            if (!mediaFamilyHistory.TryGetValue(backupSet.DatabaseName, out databaseNameHistory))
            { // Create new, if does not exist
                databaseNameHistory = new Dictionary<String, IDictionary<DateTime, SQLBackupSet>>();
                mediaFamilyHistory.Add(backupSet.DatabaseName, databaseNameHistory);
            }

            // Retrieve history records by backup type
            IDictionary<DateTime, SQLBackupSet> typeHistory;
            if (!databaseNameHistory.TryGetValue(backupSet.Type, out typeHistory))
            { // Create new, if does not exist
                typeHistory = new Dictionary<DateTime, SQLBackupSet>();
                databaseNameHistory.Add(backupSet.Type, typeHistory);
            }

            SQLBackupSet currentBackupSet;
            // Retrieve backup family master set based on the back up type and completion time
            if (typeHistory.TryGetValue(backupSet.FinishDate, out currentBackupSet))
            {
                // A later volume with the same family, database, type and finish time joins the
                // stored master.
                currentBackupSet.AddFamilyMember(backupSet);
            }
            else
            {
                // The first set for a slot becomes that slot's master.
                typeHistory.Add(backupSet.FinishDate, backupSet);
            }

            // TryGetValue leaves currentBackupSet null when the slot was empty. True therefore
            // means the set joined an existing master, and false means it became the master.
            return currentBackupSet != null;
        }

        /// <summary>Retrieves backup set history, based on the provided backup set</summary>
        /// <param name="backupSet">Backup set to be used for retrieving history.</param>
        private BackupSetHistory GetBackupSetHistory(SQLBackupSet backupSet)
        {
            // if backup is diffential we get last LSN of database that differential was created
            Decimal lsn = backupSet.LsnData.DatabaseLsn;
            // Example: a full set with FirstLsn 100 files its history under 100, and a later set
            // whose DatabaseLsn is 100 receives that same history object.
            if (backupSet.IsFull)
            { // Change to use first LSN when backup is full
                lsn = backupSet.LsnData.FirstLsn;
            }

            BackupSetHistory history;
            if (!m_BackupSetHistoryByLSN.TryGetValue(lsn, out history))
            { // Create new, if does not exist
                history = new BackupSetHistory();
                // A new, empty history is stored so that later sets with this LSN share it.
                m_BackupSetHistoryByLSN.Add(lsn, history);
            }

            return history;
        }
        #endregion
    }
}
