/*
 * Wraps a caught exception for tracking, copying its message and holding an optional severity, a
 * timestamp, properties and metrics.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class ExceptionDTO
    {
        /// <summary>
        /// Reads exception.Message at once, so a null exception throws a NullReferenceException
        /// here.
        /// </summary>
        public ExceptionDTO(Exception exception)
        {
            Exception = exception;
            Message = exception.Message;
            Properties = new Dictionary<string, string>();
            Metrics = new Dictionary<string, double>();
        }

        public Exception Exception { get; set; }

        public string Message { get; set; }

        public SeverityLevel? SeverityLevel { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }
    }
}
