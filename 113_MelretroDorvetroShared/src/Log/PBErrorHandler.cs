using System;

namespace Melretro.Dorvetro.Shared.Log
{
    /// <summary>
    /// Carries an error raised deep inside an engine back to the operation that runs it: the operation
    /// subscribes to FailOperation, and the engine's handler reports the error through OnFailOperation.
    /// </summary>
    public class PBErrorHandler
    {
        public event Action<Exception> FailOperation;

        protected void OnFailOperation(Exception exception)
        {
            var handler = FailOperation;
            if (handler != null)
                handler(exception);
        }
    }
}
