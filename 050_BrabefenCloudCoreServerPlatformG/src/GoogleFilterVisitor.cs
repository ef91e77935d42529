using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.Google
{
    /// <summary>Turns a filter tree into a Drive v2 search query ("title contains 'a' and trashed = false").</summary>
    public class GoogleFilterVisitor
    {
        private static readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Name", "title" }, { "Filename", "title" }, { "Title", "title" }, { "Trashed", "trashed" }, { "ContainerId", "parents" },
            { "MimeType", "mimeType" }, { "LastModified", "modifiedDate" }, { "Created", "createdDate" }, { "FullText", "fullText" },
        };

        public string FilterWhereClause { get; private set; }

        /// <summary>True when the whole tree has a Drive equivalent; FilterWhereClause then holds it.</summary>
        public bool ParseWhereString(IFilterExpression where)
        {
            FilterWhereClause = where == null ? null : Visit(where);
            return FilterWhereClause != null;
        }

        private static string Visit(IFilterExpression node)
        {
            if (node is AndFilterExpression || node is OrFilterExpression)
            {
                var parts = ((ListFilterExpression)node).Items.Select(Visit).ToList();
                return parts.Any(p => p == null) ? null : "(" + string.Join(node is AndFilterExpression ? " and " : " or ", parts) + ")";
            }
            var leaf = node as CompositeFilterExpression;
            if (leaf == null || leaf.PropertyName == null || !Fields.TryGetValue(leaf.PropertyName, out var field))
                return null;
            var value = leaf.Value is bool b ? (b ? "true" : "false")
                : leaf.Value is DateTime d ? "'" + d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss") + "'"
                : "'" + Convert.ToString(leaf.Value).Trim('%').Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            switch (leaf.Operand)
            {
                case FilterOperand.In: return value + " in " + field;
                case FilterOperand.Equals: case FilterOperand.Equal: return field + " = " + value;
                case FilterOperand.NotEquals: case FilterOperand.NotEqual: return field + " != " + value;
                case FilterOperand.GreaterThan: return field + " > " + value;
                case FilterOperand.GreaterThanOrEqual: case FilterOperand.GreaterThanEqualTo: return field + " >= " + value;
                case FilterOperand.LessThan: return field + " < " + value;
                case FilterOperand.LessThanOrEqual: case FilterOperand.LessThanEqualTo: return field + " <= " + value;
                case FilterOperand.StringContains: case FilterOperand.Contains: return field + " contains " + value;
                default: return null;
            }
        }
    }
}
