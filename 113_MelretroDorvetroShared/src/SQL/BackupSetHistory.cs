/*
 * Carries a list of backup sets as event data; the list is created once and exposed directly, so
 * callers add and remove entries in place.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>
    /// Available backup set history
    /// </summary>
    sealed class BackupSetHistory: EventArgs
    {
        readonly List<SQLBackupSet> m_MediaFamily;
       
        #region Properties
 
        public List<SQLBackupSet> BackupsList
        {
            get { return m_MediaFamily; }
        }

        #endregion

        public BackupSetHistory()
        {
            m_MediaFamily = new List<SQLBackupSet>();
        }
    }
}
