/*
 * Holds the four log sequence numbers of one backup set, fixed at construction, and tests whether
 * one set is the base of another.
 */
using System;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Log sequence number data
    /// </summary>
    [Serializable]
    public class LSNData
    {
        #region fields

        readonly decimal m_DatabaseLsn;
        readonly decimal m_FirstLsn;
        readonly decimal m_LastLsn;
        readonly decimal m_CheckpointLsn;

        #endregion

        #region properties

        public decimal DatabaseLsn
        {
            get { return m_DatabaseLsn; }
        }

        public decimal FirstLsn
        {
            get { return m_FirstLsn; }
        }

        public decimal LastLsn
        {
            get { return m_LastLsn; }
        }

        #endregion

        public LSNData(decimal databaseLsn, decimal firstLsn, decimal lastLsn, decimal checkpointLsn)
        {
            m_DatabaseLsn = databaseLsn;
            m_FirstLsn = firstLsn;
            m_LastLsn = lastLsn;
            m_CheckpointLsn = checkpointLsn;
        }

        /// <summary>
        /// True when this set's first LSN or checkpoint LSN equals the other set's database LSN,
        /// the test used to link a differential to its full backup.
        /// </summary>
        public bool IsBackupSetLSNParent(LSNData lsnData)
        {
            return FirstLsn == lsnData.DatabaseLsn || m_CheckpointLsn == lsnData.DatabaseLsn;
        }
    }
}
