using System.Collections.Generic;

namespace Brabefen.Metabase
{
    /// <summary>Settings of a configurable (smart) data type by key; a key that was never set reads as null.</summary>
    public class RecordPropertyDescriptorConfiguration : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get
            {
                string value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }
}
