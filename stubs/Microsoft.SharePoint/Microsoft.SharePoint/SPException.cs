// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }

        // Added for the content backup provider.
        public SPException() { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>The error text of the (here absent) native layer: the message.</summary>
        public string NativeErrorMessage { get { return Message; } }
    }
}
