/*
 * Final status of an operation. It carries the byte counts before and after compression, the end
 * time, a result text, any messages, and whether data changed during the backup. It starts as
 * Success, so any other outcome needs its code set explicitly.
 */
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.Service.Backup;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    [Serializable]
    public abstract class EndOperationStatus : OperationStatus
    {
        private long uncompressedBytes;
        private long compressedBytes;
        private DateTime endTime;
        private string resultText;
        private bool changesDuringBackup;
        /// <summary>
        /// Stays null unless it is assigned, because nothing here creates the list.
        /// </summary>
        private List<OperationMessage> operationMessages;

        public long UncompressedBytes
        {
            get { return uncompressedBytes; }
            set { uncompressedBytes = value; }
        }

        public long CompressedBytes
        {
            get { return compressedBytes; }
            set { compressedBytes = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }
        
        public string ResultText
        {
            get { return resultText; }
            set { resultText = value; }
        }

        public bool ChangesDuringBackup
        {
            get { return changesDuringBackup; }
            set { changesDuringBackup = value; }
        }

        public List<OperationMessage> OperationMessages
        {
            get { return operationMessages; }
            set { operationMessages = value; }
        }

        protected EndOperationStatus() { }


        protected EndOperationStatus(Guid operationGuid) : base(operationGuid)
        {
            StatusCode = OperationStatusCode.Success;
        }

        /// <summary>
        /// The binary formatter calls this before it assigns the stored fields, so a value present
        /// in the stream overwrites the false set here.
        /// </summary>
        [OnDeserializing]
        void SetOptionalFields(StreamingContext sc)
        {
            // initialize fields that might not exist in old versions of serialized instances
            changesDuringBackup = false;
        }
    }
}
