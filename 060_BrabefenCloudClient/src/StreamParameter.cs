/*
 * Wraps a stream as a request body with a Content-Type header given by the caller. The stream
 * reference is stored as given, and each instance gets its own header dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brabefen.Cloud.Client
{
    public class StreamParameter : IBodyParameter
    {
        public StreamParameter(Stream value, string contentType)
        {
            if (value == null) throw new System.ArgumentNullException("value");
            // Only null is rejected, so an empty content type is accepted and stored as the header
            // value.
            if (contentType == null) throw new ArgumentNullException("contentType");

            Value = value;
            Headers = new Dictionary<string, string>();
            Headers["Content-Type"] = contentType;
        }

        public IDictionary<string, string> Headers
        {
            get;
            private set;
        }

        public Stream Value
        {
            get;
            private set;
        }
    }
}
