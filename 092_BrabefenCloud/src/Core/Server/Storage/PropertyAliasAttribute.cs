using System;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Storage
{
    /// <summary>Other names a property is known by in queries.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class PropertyAliasAttribute : Attribute
    {
        public PropertyAliasAttribute(params string[] aliases) { Aliases = aliases ?? new string[0]; }
        public string[] Aliases { get; }

        public bool ContainsPropertyAlias(string name)
        {
            return Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
