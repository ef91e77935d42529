/*
 * Exception that carries a JobState and a separate error string next to the base Message; the
 * constructor hands message to Exception and keeps the other two.
 */
using System;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Utility
{
    public class AbortSuspendException : Exception
    {
        public string ErrorMessage { get; private set; }
        public JobState State { get; private set; }

        public AbortSuspendException(string error, string message, JobState state)
            : base(message)
        {
            ErrorMessage = error;
            State = state;
        }
    }
}
