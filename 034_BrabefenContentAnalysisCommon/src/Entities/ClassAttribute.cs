/*
 * Custom attribute that stores a table name passed to its constructor; with no AttributeUsage it
 * can decorate any target once.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ClassAttribute : Attribute
    {
        public string TableName { get; set; }

        public ClassAttribute(string name)
        {
            TableName = name;
        }
    }
}
