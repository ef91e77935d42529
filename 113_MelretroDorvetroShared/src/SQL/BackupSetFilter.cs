/*
 * Builds the WHERE clause of a query over the msdb backup history tables from optional filter
 * values. GetSqlRepresentation always restricts device_type to 2. It then appends one condition
 * for each value that is set, each followed by " AND ", and trims the last separator once all
 * conditions are in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.SQL
{
    [Serializable]
    public sealed class BackupSetFilter
    {
        #region Properties

        public string Name { get; set; }
   
        public string DatabaseName { get; set; }

        /// <summary>
        /// Bit mask of backup types: 1 selects 'D', 2 selects 'I' and 4 selects 'L'; 0 adds no type
        /// condition. For example 5 yields a 'D' OR 'L' group.
        /// </summary>
        public int Type { get; set; }

        public string StartDate { get; set; }

        public string EndDate { get; set; }

        #endregion

        public BackupSetFilter()
        {
            this.Type = 0;
        }

        public string GetSqlRepresentation(IList<string> contentDatabases)
        {
            // Each condition is written together with its separator, and text values have their
            // quotes doubled, so the name x'y becomes like '%x''y%'.
            var sb = new StringBuilder(" WHERE msdb.dbo.backupmediafamily.device_type = 2 AND ");

            const string trailing = " AND ";
            //msdb.dbo.backupset.name like
            if (!string.IsNullOrEmpty(this.Name))
                sb.AppendFormat(@"msdb.dbo.backupset.name like '%{0}%'" + trailing, this.Name.Replace("'", "''"));

            //msdb.dbo.backupset.database_name
            if (!string.IsNullOrEmpty(this.DatabaseName))
                sb.AppendFormat(@"msdb.dbo.backupset.database_name = '{0}'" + trailing,
                    this.DatabaseName.Replace("'", "''"));


            //msdb.dbo.backupset.backup_finish_date
            if (!string.IsNullOrEmpty(this.StartDate))
            {              
                sb.AppendFormat(@"CONVERT(datetime, msdb.dbo.backupset.backup_finish_date, 102) >= CONVERT(datetime, '{0}', 102)" + trailing,
                    ParseDateTimeCulture.Instance.convertCultureDefault(this.StartDate));
            }

            //msdb.dbo.backupset.backup_finish_date
            if (!string.IsNullOrEmpty(this.EndDate))
            {
                sb.AppendFormat(@"CONVERT(datetime, msdb.dbo.backupset.backup_finish_date, 102) <= (CONVERT(datetime, '{0}', 102))" + trailing,
                    ParseDateTimeCulture.Instance.convertCultureDefault(this.EndDate));
            }

            //msdb..backupset.type
            var bsTypeBuilder = new StringBuilder();
            if ((this.Type & 1) == 1)
                bsTypeBuilder.Append(string.Format(@"msdb..backupset.type = 'D' OR "));

            if ((this.Type & 2) == 2)
                bsTypeBuilder.Append(string.Format(@"msdb..backupset.type = 'I' OR "));

            if ((this.Type & 4) == 4)
                bsTypeBuilder.Append(string.Format(@"msdb..backupset.type = 'L' OR "));

            // Strips the final "OR " before the alternatives are wrapped in parentheses.
            if (bsTypeBuilder.Length > 2)
                sb.Append(string.Format(@"({0})" + trailing, bsTypeBuilder.Remove(bsTypeBuilder.Length - 3, 3)));

          
            var dbStringbuilder = new StringBuilder();
            // Each name is quoted with its quotes doubled, and a null entry becomes ''. An empty
            // list adds no IN condition, while a null list would throw in the foreach.
            foreach (var database in contentDatabases)
            {
                dbStringbuilder.AppendFormat("'{0}'", (database ?? string.Empty).Replace("'", "''"));
                dbStringbuilder.Append(",");
            }


            if (dbStringbuilder.Length > 0)
            {
                dbStringbuilder = dbStringbuilder.Remove(dbStringbuilder.Length - 1, 1);
                sb.AppendFormat(@"msdb.dbo.backupset.database_name in ({0})" + trailing, dbStringbuilder.ToString());
            }


            // The fixed prefix and every appended condition end with " AND ", so removing one copy
            // leaves a complete clause; with no filters set the result is just the device_type
            // test.
            sb = sb.Remove(sb.Length - trailing.Length, trailing.Length);


            return sb.ToString();
        }
    }
}
