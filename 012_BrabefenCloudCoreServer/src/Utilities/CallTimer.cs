/*
 * Times a block of code for logging. Construction starts a QueryPerfCounter, and Dispose stops it
 * and traces the elapsed seconds, so an instance is meant to wrap the timed call in a using
 * statement.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class CallTimer : IDisposable
    {
        private string _name;
        private QueryPerfCounter _perf;
        private ITraceEventProvider _logger;

        public CallTimer(string name, ITraceEventProvider logger)
        {
            Guard.ArgumentNotNull(logger, "logger");
            _logger = logger;
            _name = name;
            _perf = new QueryPerfCounter();
            _perf.Start();
        }

        public void Dispose()
        {
            // Stop has to run before DurationInSeconds, because the duration is read from the stop
            // timestamp that Stop records.
            _perf.Stop(_name);
            _logger.TraceInfo("{0} took {1} seconds", _name, _perf.DurationInSeconds().ToString("N"));
        }



    }
}
