/*
 * Status reporting a batch of submitted operations. It starts in Processing with an empty
 * operations list, which the public setter may replace.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    [Serializable]
    public abstract class SubmitOperationsOperationStatus : OperationStatus
    {
        private List<OperationConfig> operations;

        public List<OperationConfig> Operations
        {
            get { return operations; }
            set { operations = value; }
        }

        protected SubmitOperationsOperationStatus(Guid operationGuid) : base(operationGuid)
        {
            operations = new List<OperationConfig>();
            StatusCode = OperationStatusCode.Processing;
        }
    }
}
