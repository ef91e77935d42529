using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Interfaces
{
    /// <summary>Named values of an OData open type, keyed case-insensitively.</summary>
    public class ODataPropertyBag<T> : Dictionary<string, T>
    {
        public ODataPropertyBag() : base(StringComparer.OrdinalIgnoreCase) { }

        public ODataPropertyBag(IDictionary<string, T> values) : base(values ?? new Dictionary<string, T>(), StringComparer.OrdinalIgnoreCase) { }
    }
}
