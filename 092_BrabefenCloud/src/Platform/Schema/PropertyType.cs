/*
 * The value type of a property definition, read through IPropertyDefinition.PropertyType.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    using System;

    public enum PropertyType
    {
        Boolean,
        Integer,
        DateTime,
        Double,
        Html,
        String,
        Uri,
        Stream
    }
}
