/*
 * Wraps a dictionary of name/value pairs as a request body whose Content-Type header is always
 * application/x-www-form-urlencoded. The dictionary passed in is stored as given, not copied.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client
{
    public class FormUriEncodedParameter : IBodyParameter
    {
        public FormUriEncodedParameter(IDictionary<string, string> pairs)
        {
            if (pairs == null) throw new ArgumentNullException("pairs");

            Pairs = pairs;
            // Each instance gets its own header dictionary, so headers added to one parameter do
            // not affect another.
            Headers = new Dictionary<string, string>();
            Headers["Content-Type"] = "application/x-www-form-urlencoded";
        }

        public IDictionary<string, string> Headers
        {
            get;
            private set;
        }

        public IDictionary<string, string> Pairs
        {
            get;
            private set;
        }
    }
}
