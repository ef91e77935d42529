/*
 * Read-only event data for a submitted status: it holds the OperationStatus and the name of the
 * management service it concerns. The constructor sets both values once, accepts nulls unchanged,
 * and the properties only read them.
 */
using Melretro.Dorvetro.Shared.Service.Status;
using System;

namespace Melretro.Dorvetro.Service.Backup.Events
{
    public class StatusSubmittedEventArgs : EventArgs
    {
        private readonly OperationStatus operationStatus;
        private readonly string managementServiceName;

        public OperationStatus OperationStatus
        {
            get { return operationStatus; }
        }

        public string ManagementServiceName
        {
            get { return managementServiceName; }
        }

        public StatusSubmittedEventArgs(OperationStatus operationStatus, string managementServiceName)
        {
            this.operationStatus = operationStatus;
            this.managementServiceName = managementServiceName;
        }
    }
}
