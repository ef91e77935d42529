using System;

namespace Brabefen.Cloud.Core.Server.Storage
{
    /// <summary>A property that belongs to the key of an entity in the JSON file storage.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class JsonKeyAttribute : Attribute
    {
    }
}
