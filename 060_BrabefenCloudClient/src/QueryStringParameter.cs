/*
 * Holds one name/value pair for the query string. The name is checked once at construction, and
 * both properties are read-only afterwards.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public class QueryStringParameter : IRequestParameter
    {
        public QueryStringParameter(string name, string value)
        {
            if (name == null) throw new ArgumentNullException("name");
            // Null is checked first so that it raises ArgumentNullException, while an empty name
            // raises ArgumentException; Value is not checked and may be null or empty.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name can't be empty string", "name");

            Name = name;
            Value = value;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Value
        {
            get;
            private set;
        }
    }
}
