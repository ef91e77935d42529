/*
 * Translates an internal filter expression into a Box query-string fragment, writing one
 * name-operator-value piece for each top-level child and joining them with '&'. ParseWhereString
 * walks the children and BuildFilterString dispatches on the kind of each node. BuildOperandString
 * pairs a mapped field name with an escaped value and uses a range encoding for the modified-date
 * field. The text builds up in one StringBuilder, which FilterWhereClause reads. Ordering is not
 * supported: FilterOrderByClause and ParseOrderByString both throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using IInternalFilterExpression = Brabefen.Cloud.Core.Server.Interfaces.IFilterExpression;
using System.Text;

namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    public class BoxFilterVisitor : IPlatformFilterVisitor
    {
        public string FilterWhereClause => _sbWhereClause.ToString();

        public string FilterOrderByClause => throw new System.NotSupportedException();

        public BoxFilterVisitor()
        {
        }

        /// <summary>
        /// Box query parameter names that filter property names are translated to. ModifiedAt
        /// becomes a range parameter.
        /// </summary>
        private struct BoxFields
        {
            internal const string ModifiedAt = "updated_at_range";
            internal const string Type = "type";
        }

        /// <summary>
        /// This builder is shared across calls and never cleared, so a second ParseWhereString call
        /// appends to the earlier text without a separator.
        /// </summary>
        private StringBuilder _sbWhereClause = new StringBuilder();

        /// <summary>
        /// Returns false and adds nothing when there is no expression or it has no children, and
        /// true otherwise. Children are written in order with '&amp;' between them and none after
        /// the last, and Children is counted again on each pass.
        /// </summary>
        public bool ParseWhereString(IInternalFilterExpression where)
        {
            if (where == null || where.Children.Count() == 0)
            {
                return false;
            }

            var count = 0;
            foreach(var child in where.Children)
            {
                count++;
                BuildFilterString(_sbWhereClause, child);
                if(count < where.Children.Count())
                {
                    _sbWhereClause.Append('&');
                }
            }

            // Remove trailing '&'
            if (_sbWhereClause.Length > 0 && _sbWhereClause[_sbWhereClause.Length - 1] == '&')
            {
                // Removes at most one character, and only when the last fragment left the builder
                // ending in '&'.
                _sbWhereClause.Remove(_sbWhereClause.Length - 1, 1);
            }

            return true;
        }

        /// <summary>
        /// A null node adds nothing. An operation node is cast to CompositeFilterExpression to
        /// reach its Left and Right sides, so it must be one. A bare property or value node appends
        /// its mapped name or formatted value, and any other kind of node is ignored.
        /// </summary>
        private void BuildFilterString(StringBuilder sb, IInternalFilterExpression filter)
        {
            if (filter == null)
            {
                return;
            }

            if (filter is IOperationExpression)
            {
                var operationExp = filter as IOperationExpression;
                var filterOperationCondition = filter as CompositeFilterExpression;
                BuildOperandString(sb, operationExp.Operand, filterOperationCondition);
            }
            else if (filter is PropertyNameNode)
            {
                sb.Append(ParseLValue(filter));
            }
            else if (filter is ValueNode)
            {
                sb.Append(ParseRValue(filter));
            }
        }

        private void BuildOperandString(StringBuilder sb, FilterOperand filterOperand, CompositeFilterExpression filter)
        {
            string operand = "";

            // Left is the Box parameter name and right is the formatted value. Only the right side
            // is URL-escaped when the piece is appended below.
            string left = ParseLValue(filter.Left);
            string right = ParseRValue(filter.Right);
            // For the modified date every comparison becomes '=' with a comma-separated range.
            // ModifiedAt > X renders as updated_at_range=X%2C, because EscapeDataString escapes
            // the comma.
            if (left == BoxFields.ModifiedAt)
            {
                // Range refers to update date.
                operand = BuildOperandStringOfDateOperation(filterOperand, ref right);
            }
            else
            {
                // Other fields map each operator to its symbol. Contains is written as the bare
                // word, so name contains abc renders as namecontainsabc.
                switch (filterOperand)
                {
                    case FilterOperand.Equal:
                        operand = "=";
                        break;
                    case FilterOperand.NotEqual:
                        operand = "!=";
                        break;
                    case FilterOperand.GreaterThan:
                        operand = ">";
                        break;
                    case FilterOperand.GreaterThanEqualTo:
                        operand = ">=";
                        break;
                    case FilterOperand.LessThan:
                        operand = "<";
                        break;
                    case FilterOperand.LessThanEqualTo:
                        operand = "<=";
                        break;
                    case FilterOperand.Contains:
                        operand = "contains";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Filter - unexpected filterOperand encountered.");
                }
            }

            sb.Append(string.Format("{0}{1}{2}", left, operand, Uri.EscapeDataString(right)));
        }

        /// <summary>
        /// Rewrites rValue as a from,to pair: Equal gives X,X, the greater-than forms give X, and
        /// the less-than forms give ,X. Strict and inclusive forms produce the same text, and
        /// NotEqual and Contains throw.
        /// </summary>
        private static string BuildOperandStringOfDateOperation(FilterOperand filterOperand, ref string rValue)
        {
            string operand;
            switch (filterOperand)
            {
                case FilterOperand.Equal:
                    operand = "=";
                    rValue = rValue + "," + rValue;
                    break;
                case FilterOperand.GreaterThan:
                    operand = "=";
                    rValue = rValue + ",";
                    break;
                case FilterOperand.GreaterThanEqualTo:
                    operand = "=";
                    rValue = rValue + ",";
                    break;
                case FilterOperand.LessThan:
                    operand = "=";
                    rValue = "," + rValue;
                    break;
                case FilterOperand.LessThanEqualTo:
                    operand = "=";
                    rValue = "," + rValue;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Filter - unexpected filterOperand encountered.");
            }

            return operand;
        }

        /// <summary>
        /// Returns an empty string for anything that is not a PropertyNameNode with a non-blank
        /// name.
        /// </summary>
        string ParseLValue(IInternalFilterExpression condition)
        {
            string lValue = string.Empty;
            if (condition is PropertyNameNode)
            {
                PropertyNameNode lvalcondition = condition as PropertyNameNode;
                if (lvalcondition != null && !string.IsNullOrWhiteSpace(lvalcondition.PropertyName))
                {
                    lValue = GetFieldNameFromProperty(lvalcondition.PropertyName);
                }
            }
            return lValue;
        }

        string ParseRValue(IInternalFilterExpression condition)
        {
            string rValue = string.Empty;
            if (condition is ValueNode)
            {
                ValueNode rvalcondition = condition as ValueNode;
                if (rvalcondition != null && rvalcondition.Value != null)
                {
                    DateTime val;
                    // Only text in round-trip ("o") form is treated as a date. It is converted to
                    // UTC and rewritten to whole seconds with a fixed -00:00 suffix. Any other
                    // non-null value goes through Convert.ToString.
                    if (DateTime.TryParseExact(rvalcondition.Value.ToString(), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out val))
                    {
                        rValue = val.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss-00:00", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        rValue = Convert.ToString(rvalcondition.Value);
                    }
                }
            }

            return rValue;
        }

        /// <summary>
        /// "ModifiedAt" maps to the range parameter and "type" maps to itself. Any other name
        /// passes through unchanged, and matching is case-sensitive, so "modifiedat" is not
        /// translated.
        /// </summary>
        private string GetFieldNameFromProperty(string propertyName)
        {
            switch (propertyName)
            {
                case "ModifiedAt":
                    return BoxFields.ModifiedAt;
                case BoxFields.Type:
                    return BoxFields.Type;
                default:
                    return propertyName;
            }
        }

        public bool ParseOrderByString(IInternalFilterExpression orderBy)
        {
            throw new System.NotSupportedException();
        }
    }
}
