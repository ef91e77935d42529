/*
 * Read-only event data that wraps one Operation; the constructor fixes it and stores a null as
 * given.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Events
{
    public class OperationEventArgs : EventArgs
    {
        private readonly Operation operation;

        public OperationEventArgs(Operation operation)
        {
            this.operation = operation;
        }

        public Operation Operation
        {
            get { return operation; }
        }
    }
}
