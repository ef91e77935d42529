/*
 * Metadata is a named set of string key-value pairs attached to a route.
 */
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class Metadata
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private Dictionary<string, string> _properties;
        public Dictionary<string, string> Properties
        {
            get { return _properties; }
            // Stores a copy, so later changes to the caller's dictionary do not reach this object.
            // Passing null throws from the Dictionary constructor.
            set { _properties = new Dictionary<string, string>(value); }
        }

        public Metadata()
        {
            this.Reset();
        }

        public void Reset()
        {
            _name = string.Empty;
            if (null == _properties) _properties = new Dictionary<string, string>();
            _properties.Clear();
        }
    }
}
