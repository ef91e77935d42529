using Brabefen.Cloud.Core.Server.Interfaces;
using System;

namespace Brabefen.Cloud.Core.Identity.Utilities
{
    internal class ConsoleTraceEventProvider : ITraceEventProvider
    {
        private const string Info = "Info";
        private const string Warn = "Warn";
        private const string Details = "Details";
        private const string Error = "Error";
        private const long NullScope = 0;

        /// <summary>
        /// Console implementation of TraceInfo
        /// </summary>
        public void TraceInfo(string format, params Object[] parameters)
        {
            Log(Info, string.Format(format, parameters));
        }

        /// <summary>
        /// Console implementation of TraceInfo
        /// </summary>
        public void TraceInfo(string message)
        {
            Log(Info, message);
        }

        public void TraceInfo(Func<String> expensiveDataProvider)
        {
            Log(Info, expensiveDataProvider.Invoke());
        }

        /// <summary>
        /// Console implementation of TraceWarning
        /// </summary>
        public void TraceWarning(string format, params Object[] parameters)
        {
            Log(Warn, string.Format(format, parameters));
        }

        /// <summary>
        /// Console implementation of TraceWarning
        /// </summary>
        public void TraceWarning(string message)
        {
            Log(Warn, message);
        }

        /// <summary>
        /// Console implementation of TraceDetails
        /// </summary>
        public void TraceDetails(string format, params Object[] parameters)
        {
            Log(Details, string.Format(format, parameters));
        }

        public void TraceDetails(Func<String> expensiveDataProvider)
        {
            Log(Details, expensiveDataProvider.Invoke());
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(string format, params Object[] parameters)
        {
            Log(Error, string.Format(format, parameters));
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(string message)
        {
            Log(Error, message);
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(Exception ex)
        {
            Log(Error, ex.Message);
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(Exception ex, Guid callToken)
        {
            TraceError(ex);
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(Exception ex, bool includeStackTrace)
        {
            TraceError(ex);
        }

        /// <summary>
        /// Console implementation of TraceError
        /// </summary>
        public void TraceError(Exception ex, bool includeStackTrace, Guid callToken)
        {
            TraceError(ex);
        }

        /// <summary>
        /// Unsupported TraceIn(inParameters); reports the call to the console
        /// </summary>
        public Guid TraceIn(params Object[] inParameters)
        {
            NotImplemented("TraceIn");
            return Guid.NewGuid();
        }

        /// <summary>
        /// Unsupported TraceIn(); reports the call to the console
        /// </summary>
        public Guid TraceIn()
        {
            NotImplemented("TraceIn");
            return Guid.NewGuid();
        }

        /// <summary>
        /// Unsupported TraceIn(callToken); reports the call to the console
        /// </summary>
        public void TraceIn(Guid callToken)
        {
            NotImplemented("TraceIn");
        }

        /// <summary>
        /// Unsupported TraceOut(outParameters); reports the call to the console
        /// </summary>
        public void TraceOut(params Object[] outParameters)
        {
            NotImplemented("TraceOut");
        }

        /// <summary>
        /// Unsupported TraceOut(); reports the call to the console
        /// </summary>
        public void TraceOut()
        {
            NotImplemented("TraceOut");
        }

        /// <summary>
        /// Unsupported TraceOut(callToken, outParameters); reports the call to the console
        /// </summary>
        public void TraceOut(Guid callToken, params Object[] outParameters)
        {
            NotImplemented("TraceOut");
        }

        /// <summary>
        /// Unsupported TraceStartScope(); reports the call to the console
        /// </summary>
        public Int64 TraceStartScope(String scope, params Object[] parameters)
        {
            NotImplemented("TraceStartScope");
            return NullScope;
        }

        /// <summary>
        /// Unsupported TraceStartScope(); reports the call to the console
        /// </summary>
        public Int64 TraceStartScope(String scope)
        {
            NotImplemented("TraceStartScope");
            return NullScope;
        }

        /// <summary>
        /// Unsupported TraceStartScope(); reports the call to the console
        /// </summary>
        public Int64 TraceStartScope(String scope, Guid callToken)
        {
            NotImplemented("TraceStartScope");
            return NullScope;
        }

        /// <summary>
        /// Unsupported TraceEndScope(); reports the call to the console
        /// </summary>
        public long TraceEndScope(String scope, long startTicks)
        {
            NotImplemented("TraceEndScope");
            return NullScope;
        }

        /// <summary>
        /// Unsupported TraceEndScope(); reports the call to the console
        /// </summary>
        public long TraceEndScope(String scope, long startTicks, Guid callToken)
        {
            NotImplemented("TraceEndScope");
            return NullScope;
        }

        private void Log(string level, object message)
        {
            Console.WriteLine(string.Format("{0}: {1}", level, message));
        }

        private void NotImplemented(string name)
        {
            Console.WriteLine(string.Format("Called unimplmented method '{0}'", name) );
        }
    }
}
