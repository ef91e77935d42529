/*
 * Base identity of every resource: a string Id plus a property bag that is read directly and
 * changed only through AddProperty and RemoveProperty.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Interfaces
{
    public interface IResource
    {
        String Id { get; set; }
        IReadOnlyDictionary<String, Object> Properties { get; }
        String ResourceTypeId { get; set; }
        
        void AddProperty(String id, Object value);
        Boolean RemoveProperty(String id);
    }
}
