/*
 * Records a finished backup in the msdb history tables, identified by the physical device name it
 * was written to. One connection carries three commands in a fixed order. First the media set is
 * stamped with this service's software name and the user's set name and description. Then the
 * backup set's details are read into historyStatus. Last, the media family row's device names are
 * rewritten. The read and the final update both find rows by the original physicalDeviceName, and
 * the final update changes that column, so it has to run last.
 */
using System;
using System.Data.SqlClient;
using Melretro.Dorvetro.Shared.Service.Backup.Database;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.ADO
{
    internal static class MsdbQuery
    {
        /// <summary>
        /// Populate the BackupHistoryStatus structure with the MSDB properties
        /// related to this backup
        /// </summary>
        /// <param name="historyStatus">A reference to the DatabaseBackupHistoryStatus that ADO must populate with backup history data</param>
        /// <param name="completeServerInstanceName">The SQL Server instance name</param>
        /// <param name="physicalDeviceName">The image backup filename</param>
        /// <param name="backupSetName">The backup set name specified by the user</param>
        /// <param name="backupSetDescription">The backup set description specified by the user</param>
        /// <param name="backupFilename">The file name specified by the user</param>
        internal static void PopulateBackupHistoryStatus(
            DatabaseBackupHistoryStatus historyStatus,
            string completeServerInstanceName,
            string physicalDeviceName,
            string backupSetName, 
            string backupSetDescription,
            string backupFilename)
        {
            // The connection is opened here, shared by all three commands, and disposed when the
            // block ends.
            using (SqlConnection adoSqlConnection = ConnectionManager.OpenDBConnection(completeServerInstanceName))
            {
                using (SqlCommand sqlCommand = adoSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandType = System.Data.CommandType.Text;
            
                    // We need to change the software name and the media set name.
                    // SQLDMO will recognize the backup media set by the software name.            
                    sqlCommand.CommandText =
@"
	            UPDATE msdb.dbo.backupmediaset
		            SET software_name = @softwareName,
                        name = @name,
                        description = @description
                        WHERE media_set_id = 
			                (SELECT media_set_id
				                FROM msdb.dbo.backupmediafamily
				                WHERE physical_device_name = @physicalDeviceName);
            ";
                    sqlCommand.Parameters.AddWithValue("@softwareName", string.Format("{0} {1}",
                        BackupServiceResources.BackupMediaSetSoftwareName,
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
                    // backupSetName must not be null, since .Length is read. A 200-character name
                    // is cut to its first 128 characters.
                    sqlCommand.Parameters.AddWithValue("@name",
                        backupSetName.Length <= 128 ? backupSetName : backupSetName.Substring(0, 128));
                    // Descriptions longer than 256 characters keep only their first 256. A null
                    // description throws here.
                    sqlCommand.Parameters.AddWithValue("@description",
                        backupSetDescription.Length <= 256 ? backupSetDescription : backupSetDescription.Substring(0, 256));
                    sqlCommand.Parameters.AddWithValue("@physicalDeviceName", physicalDeviceName);

                    // Every command takes its timeout from the service configuration, which must
                    // be a ServiceConfig or the cast throws.
                    sqlCommand.CommandTimeout = ((ServiceConfig)(BackupServer.Instance.ServiceConfig)).SqlQueryTimeout;
                    // Because the subquery is compared with '=', it must return at most one
                    // media_set_id. Several matching family rows make SQL Server raise an error.
                    // No match updates nothing.
                    sqlCommand.ExecuteNonQuery();
                }

                // Now we retrieve some information for the backup history
                using (SqlCommand sqlCommand = adoSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandType = System.Data.CommandType.Text;

                    // Query to execute
                    sqlCommand.CommandText =
@"                               
	            -- Query the MSDB tables
	            SELECT msdb.dbo.backupset.[name], 
		            msdb.dbo.backupset.description, 
		            msdb.dbo.backupset.[user_name], 
		            software_major_version, 
		            software_minor_version,
		            time_zone, 
		            first_lsn, 
		            last_lsn, 
		            checkpoint_lsn, 
		            database_backup_lsn,
		            backup_start_date,
		            backup_finish_date,
		            [type]
	            FROM msdb.dbo.backupset, msdb.dbo.backupmediafamily
	            WHERE msdb.dbo.backupset.media_set_id = msdb.dbo.backupmediafamily.media_set_id
		            AND msdb.dbo.backupmediafamily.physical_device_name = @physicalDeviceName;
            ";
                    sqlCommand.Parameters.AddWithValue("@physicalDeviceName", physicalDeviceName);
  
                    // Execution of the query
                    sqlCommand.CommandTimeout = ((ServiceConfig)(BackupServer.Instance.ServiceConfig)).SqlQueryTimeout;
                    // The join returns one row for each backup set whose media family has this
                    // physical device name.
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        //Reading query results
                        if (!reader.HasRows)
                        {                            
                            // An empty result means msdb has no record for the device, and the
                            // history cannot be filled.
                            throw new PBException("No backup history for this operation!");                            
                        }

                        // Only the first row is read. Without ORDER BY, which row comes first
                        // among several is not fixed.
                        reader.Read();
                        // i is the column ordinal in SELECT order. Each branch below advances it
                        // by one, whether or not the value is NULL, so later reads stay aligned.
                        int i = 0;
                        if (reader.IsDBNull(i))
                        {
                            // A NULL name leaves historyStatus.BackupSetName with whatever value
                            // it already had.
                            i++;
                        }
                        else
                        {
                            historyStatus.BackupSetName = reader.GetString(i++);
                        }

                        if (reader.IsDBNull(i))
                        {
                            i++;
                        }
                        else
                        {
                            historyStatus.BackupSetDescription = reader.GetString(i++);
                        }

                        if (reader.IsDBNull(i))
                        {
                            i++;
                        }
                        else
                        {
                            historyStatus.Username = reader.GetString(i++);
                        }

                        // From here on, columns are read without a NULL check, so a NULL in any of
                        // them throws. Each getter must match the column's SQL type: byte,
                        // smallint, numeric or datetime.
                        historyStatus.SoftwareMajorVersion = reader.GetByte(i++);
                        historyStatus.SoftwareMinorVersion = reader.GetByte(i++);
                        historyStatus.UtcOffset = reader.GetInt16(i++);
                        historyStatus.FirstLsn = reader.GetDecimal(i++);
                        historyStatus.LastLsn = reader.GetDecimal(i++);
                        historyStatus.CheckpointLsn = reader.GetDecimal(i++);
                        historyStatus.DatabaseBackupLsn = reader.GetDecimal(i++);
                        historyStatus.BackupStartDate = reader.GetDateTime(i++);
                        // Ordinal 11 is backup_finish_date, the last column read.
                        historyStatus.BackupFinishDate = reader.GetDateTime(i);
                    } //Dispose reader                    
                }// Dispose sqlcmd

                // Finally we modify the logical name (begins with server name)
                using (SqlCommand sqlCommand = adoSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // Only the first family member, sequence number 1, is changed. After this,
                    // physical_device_name holds backupFilename, so a later lookup by the old
                    // device name finds nothing.
                    sqlCommand.CommandText = 
                        @"UPDATE msdb.dbo.backupmediafamily
                SET logical_device_name = @logicalDeviceName,
                physical_device_name = @backupFilename
                WHERE physical_device_name = @physicalDeviceName
                    AND family_sequence_number = 1";
                    // The logical device name is built the same way as the software name set in
                    // the first update.
                    sqlCommand.Parameters.AddWithValue("@logicalDeviceName", string.Format("{0} {1}",
                            BackupServiceResources.BackupMediaSetSoftwareName,
                            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
                    sqlCommand.Parameters.AddWithValue("@backupFilename", backupFilename);
                    sqlCommand.Parameters.AddWithValue("@physicalDeviceName", physicalDeviceName);

                    sqlCommand.CommandTimeout = ((ServiceConfig)(BackupServer.Instance.ServiceConfig)).SqlQueryTimeout;
                    sqlCommand.ExecuteNonQuery();
                }
            } //Dispose connection
        }        
    }
}
