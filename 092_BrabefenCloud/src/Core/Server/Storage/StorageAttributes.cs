using System;
using System.Linq;
using System.Reflection;

namespace Brabefen.Cloud.Core.Server.Storage
{
    /// <summary>The SQL table an entity type is stored in.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SqlTableAttribute : Attribute
    {
        public SqlTableAttribute(string tableName) { TableName = tableName; }
        public string TableName { get; }
    }

    /// <summary>A key column of the entity's table.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class SqlKeyAttribute : Attribute { }

    /// <summary>A column the database fills; never written.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class SqlReadOnlyAttribute : Attribute { }

    /// <summary>A column that refers to the key of another table.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class SqlForeignKeyAttribute : Attribute
    {
        public SqlForeignKeyAttribute(string tableName) { TableName = tableName; }
        public string TableName { get; }
    }

    /// <summary>A property that is not stored.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public class StorageIgnoreAttribute : Attribute { }

    /// <summary>The column name of a property when it differs from the property's name.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }

        public static string GetColumnName(PropertyInfo property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            return property.GetCustomAttribute<ColumnAttribute>(true)?.Name ?? property.Name;
        }
    }

    /// <summary>A JSON text, as stored by the JSON storage.</summary>
    public class JsonString
    {
        public JsonString() { }
        public JsonString(string value) { Value = value; }
        public string Value { get; set; }
        public override string ToString() => Value;
    }
}
