/*
 * Declares a disposable interface whose implementers also provide one parameterless method,
 * ThrowOnAbortOrSuspend.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Interfaces
{
    public interface IJobExitStrategy : IDisposable
    {
        void ThrowOnAbortOrSuspend();
    }
}
