using System;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Log;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// This class will create a thread to run a backup operation.
    /// </summary>
    internal sealed class OperationRunner
    {
        private readonly Operation operation;
        private readonly bool isVssOperation;

        internal string Output { get { return output; } }
        internal OperationStatusCode StatusCode { get { return statusCode; } }
        
        private string output;
        private OperationStatusCode statusCode;


        internal OperationRunner(Operation operation, bool isVssOperation)
        {
            this.operation = operation;
            this.isVssOperation = isVssOperation;
        }

        internal void Run()
        {
            try
            {
                // This line of code is a misnomer; it claims to execute an operation but it simply logs this operation to 
                // a local collection so as to provide a better view of what the service is working on when.
                OperationManager.Instance.ExecuteOperation(this.operation, this.isVssOperation);

                this.operation.OperationThread = Thread.CurrentThread;
                this.operation.Execute();
                output = operation.Output;
                statusCode = operation.StatusCode;
            }
            catch (Exception e)
            {
                if (!(e is ThreadAbortException))
	            {
                    Logger.Instance.Error(e);
	            }
            }
        }
    }
}
