/*
 * Tags a property with the platform id under which DiscoverTypeWellKnownProperties maps it; a
 * property can carry only one.
 */
using System;

namespace Brabefen.Cloud.Platform.Schema
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    internal sealed class PlatformPropertyAttribute : Attribute
    {
        public PlatformPropertyAttribute(string id)
        {
            // Null and empty ids both throw.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id", "is can not be null or empty string");
            }
            Id = id;
        }

        public string Id { get; private set; }
    }
}
