/*
 * Describes one backup set inside a backup file: its server instance, database, backup type,
 * database files, virtual device and transfer sizes, stream positions, sector size, user, start
 * time and size. It is marked serializable so it can be written with a BinaryFormatter.
 * SizeOfObject measures how many bytes such a serialization takes. Two headers count as equal when
 * the hash codes of their backup set GUIDs match, and no other field is compared.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database.File
{
    using System;
    using System.Collections;
    using Melretro.Dorvetro.Shared;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;

    [Serializable]
    public sealed class BackupSetHeader
    {
        /// <summary>
        /// The list is created once in the constructor and exposed without a setter. Callers change
        /// its contents, and everything in it must be serializable for the header to serialize.
        /// </summary>
        private readonly ArrayList databaseFiles;

        private Guid operationBackupSetGuid;

        /// <summary>
        /// SQL Server Instance Name 
        /// </summary>
        public string ServerInstanceName
        {
            get;
            set;
        }

        /// <summary>
        /// Database Name
        /// </summary>
        public string Database
        {
            get;
            set;
        }

        public DatabaseBackupType DatabaseBackupType
        {
            get;
            set;
        }

        public ArrayList DatabaseFiles
        {
            get { return databaseFiles; }
        }

        public Guid OperationBackupSetGuid
        {
            get { return operationBackupSetGuid; }
            set { operationBackupSetGuid = value; }
        }

        public string BackupSetName
        {
            get;
            set;
        }

        public string BackupSetDescription
        {
            get;
            set;
        }

        public int NumberOfVirtualDevices
        {
            get;
            set;
        }

        public int VdiTransferBlockSize
        {
            get;
            set;
        }

        public int VdiMaxTransferSize
        {
            get;
            set;
        }

        public long StartPosition
        {
            get;
            set;
        }

        public long DataStartPosition
        {
            get;
            set;
        }

        public int BytesPerSector
        {
            get;
            set;
        }

        public int BackupSetIndex
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public DateTime StartTime
        {
            get;
            set;
        }

        public long DatabaseSize
        {
            get;
            set;
        }

        public SqlServerVersionMajor SqlServerVersionMajor
        {
            get;
            set;
        }

        public int WriteBlockSize
        {
            get;
            set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BackupSetHeader()
        {
            databaseFiles = new ArrayList();
        }

        /// <summary>
        /// Serializes the given object with a new BinaryFormatter into memory and returns the byte
        /// count. The object's type must be marked serializable, or BinaryFormatter throws.
        /// </summary>
        public static int SizeOfObject( object obj )
        {
            using( MemoryStream ms = new MemoryStream() )
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize( ms, obj );
                // After writing, Position equals the number of bytes written.
                return (int)ms.Position;
            }
        }
        
        /// <summary>
        /// Null or any type other than BackupSetHeader is never equal.
        /// </summary>
        public override bool Equals( object obj )
        {
            if ( obj == null )
            {
                return false;
            }
            if ( !( obj is BackupSetHeader ) )
            {
                return false;
            }

            // Equality depends only on the GUID's hash code, so headers with different names,
            // positions or files still compare equal when those codes match.
            return this.GetHashCode() == obj.GetHashCode();
        }

        /// <summary>
        /// The hash comes from the GUID alone, keeping it consistent with Equals. Changing
        /// OperationBackupSetGuid changes the hash, which matters for a header already stored in a
        /// hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            return operationBackupSetGuid.GetHashCode();
        }


    }    
}
