using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    public class DispatchTraceEventCache : TraceEventCache, IDispatchTraceEventCache
    {
        private TraceEventCache _inner;
        private DateTime _datetime;
        private Stack<object> _logicalStack;
        private string _threadId;
        private long _timestamp;
        private string _callStack; 
        private int _processId;
        private string _correlationId;

        public DispatchTraceEventCache(bool shouldCaptureCallStack)
        {
            _inner = new TraceEventCache();
            _datetime = _inner.DateTime;
            _logicalStack = new Stack<object>(
                _inner.LogicalOperationStack.Cast<object>().Reverse()
                );
            _processId = _inner.ProcessId;
            _threadId = _inner.ThreadId;
            _timestamp = _inner.Timestamp;

            if (shouldCaptureCallStack)
            {
                _callStack = _inner.Callstack;
            }

            _correlationId = InstrumentationUtility.GetCorrelationId();
        }

        /// <summary>
        /// Gets a string representation of the thread identity.
        /// </summary>
        public string ThreadId => _threadId;

        /// <summary>
        /// Gets the call stack captured at construction, or null if capturing was not requested.
        /// </summary>
        public string Callstack => _callStack;

        /// <summary>
        /// Gets the correlation identifier captured at construction.
        /// </summary>
        public string CorrelationId => _correlationId;

        /// <summary>
        /// Gets a stack that contains logical operation nesting information.
        /// </summary>
        public Stack<object> LogicalOperationStack => _logicalStack;

        /// <summary>
        ///     Gets the timer tick count.
        /// </summary>
        /// <returns>
        ///     The timer tick count.
        /// </returns>
        public long Timestamp
        {
            get { return _timestamp; }
        }
        
        /// <summary>
        ///     Gets the current date and time.
        /// </summary>
        /// <returns>
        ///     The current date and time.
        /// </returns>
        public DateTime DateTime => _datetime;

        /// <summary>
        /// Gets the unique identifier for the current process.
        /// </summary>
        /// <returns>
        /// The unique identifier for the current process, or 0 if the process identifier is not available--for example, when tracing is called within the context of a partially trusted operation.
        /// </returns>
        public int ProcessId => _processId;
    }
}
