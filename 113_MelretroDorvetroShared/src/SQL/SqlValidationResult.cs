/*
 * Serializable, immutable pair returned by SQL validation: the backup set that was checked and
 * whether a staging path is to be used. Both values are fixed by the constructor.
 */
using System;
namespace Melretro.Dorvetro.Shared.SQL
{
    [Serializable]
    public class SqlValidationResult
    {
        private readonly SQLBackupSet _sqlBackupSet;
        private readonly bool _useStagingPath;

        public SqlValidationResult(SQLBackupSet sqlBackupSet, bool userStagingPath)
        {
            _sqlBackupSet = sqlBackupSet;
            _useStagingPath = userStagingPath;
        }

        public SQLBackupSet SqlBackupSet
        {
            get { return _sqlBackupSet; }
        }

        public bool UseStagingPath
        {
            get { return _useStagingPath; }
        }
    }
}
