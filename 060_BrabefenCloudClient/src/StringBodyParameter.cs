/*
 * Wraps string content as a request body with its own Content-Type header, which defaults to
 * application/json when no type is given.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client
{
    public class StringBodyParameter : IBodyParameter
    {
        public StringBodyParameter(string content, string contentType = "application/json")
        {
            if (content == null) throw new ArgumentNullException("content");
            // Only nulls are rejected, so an empty string is accepted for either the content or
            // the content type.
            if (contentType == null) throw new ArgumentNullException("contentType");

            Headers = new Dictionary<string, string>();
            Headers["Content-Type"] = contentType;
            Content = content;
        }

        public IDictionary<string, string> Headers
        {
            get;
            private set;
        }

        public string Content
        {
            get;
            private set;
        }
    }
}
