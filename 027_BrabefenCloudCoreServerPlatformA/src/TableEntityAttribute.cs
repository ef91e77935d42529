/*
 * Attaches a table name to a class, at most once and not passed on to subclasses; a null name is
 * refused at construction, though the settable TableName can change later.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal class TableEntityAttribute : Attribute
    {
        public TableEntityAttribute(string tableName)
        {
            Guard.ArgumentNotNull(tableName, nameof(tableName));
            TableName = tableName;
        }

        public string TableName { get; set; }
    }
}
