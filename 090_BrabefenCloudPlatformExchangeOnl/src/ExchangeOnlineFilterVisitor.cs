/*
 * Turns a filter expression tree into where and order-by text with Eq/Ne/Gt-style operators.
 * ParseWhereString walks the tree recursively into one builder, and ParseOrderByString joins order
 * expressions into another. The two properties return what has built up in each builder.
 * BuildFilterString dispatches by node type, BuildConditionString joins siblings with And/Or,
 * BuildGroupString wraps nested groups in parentheses, and BuildOperandString writes "field Op
 * value". Both builders live as long as the visitor and nothing clears them, so each parse call
 * appends to what earlier calls produced.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    public class ExchangeOnlineFilterVisitor : IPlatformFilterVisitor
    {
        /// <summary>
        /// These keywords go between sibling conditions, with the surrounding spaces added where
        /// they are written.
        /// </summary>
        private struct Conditions
        {
            internal const string And = "And";
            internal const string Or = "Or";
        }

        private StringBuilder _sbWhereClause = new StringBuilder();
        private StringBuilder _sbOrderByClause = new StringBuilder();

        /// <summary>
        /// GetFieldNameFromProperty maps the property name ModifiedAt to this field name and passes
        /// every other name through unchanged.
        /// </summary>
        struct ExchangeOnlineFields
        {
            internal const string ModifiedAt = "lastModifiedDateTime";
        }

        #region IPlatformFilterVisitor

        public string FilterWhereClause => _sbWhereClause.ToString();

        public string FilterOrderByClause => _sbOrderByClause.ToString();

        public ExchangeOnlineFilterVisitor()
        {
        }

        /// <summary>
        /// A null root, or one with no children, writes nothing and returns false; otherwise the
        /// whole tree is appended and the method returns true.
        /// </summary>
        public bool ParseWhereString(IFilterExpression where)
        {
            if (where == null || where.Children.Count() == 0)
            {
                return false;
            }

            BuildFilterString(_sbWhereClause, where);

            return true;
        }

        public bool ParseOrderByString(IFilterExpression orderBy)
        {
            // Only children that are OrderExpression nodes are used; a null orderBy makes this
            // null, so the method returns false.
            var orders = orderBy?.Children.OfType<OrderExpression>().ToList();
            if (orders == null || orders.Count == 0)
            {
                return false;
            }

            // Each order becomes "field direction", using the direction enum name lowercased, and
            // entries are joined by commas without spaces. For example, ModifiedAt with a
            // direction named Descending, then Subject with Ascending, gives "lastModifiedDateTime
            // descending,Subject ascending". Right is cast to DirectionNode, so an order whose
            // Right is another node type throws InvalidCastException.
            _sbOrderByClause.Append(string.Join(",", orders.Select(o => GetFieldNameFromProperty(o.PropertyName) + " " + ((DirectionNode)o.Right).Direction.ToString().ToLowerInvariant())));
            return true;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// A null filter, or a node type no branch matches, adds nothing. And/Or are tested before
        /// IOperationExpression, so group nodes always reach BuildConditionString.
        /// </summary>
        private void BuildFilterString(StringBuilder sb, IFilterExpression filter)
        {
            if(filter == null)
            {
                return;
            }

            if(filter is AndFilterExpression)
            {
                BuildConditionString(sb, filter, Conditions.And);
            }
            else if (filter is OrFilterExpression)
            {
                BuildConditionString(sb, filter, Conditions.Or);
            }
            else if (filter is IOperationExpression)
            {
                var opExp = filter as IOperationExpression;
                // The comparison's left and right operands are read from the
                // CompositeFilterExpression view of the same node.
                var compExp = filter as CompositeFilterExpression;
                BuildOperandString(sb, opExp.Operand, compExp);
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

        /// <summary>
        /// Writes the children separated by " And " or " Or ". For example, an And whose children
        /// are Subject Eq x and an Or of A Eq 1 and B Eq 2 produces "Subject Eq x And (A Eq 1 Or B
        /// Eq 2)". A group with no children throws instead of producing an empty clause.
        /// </summary>
        private void BuildConditionString(StringBuilder sb, IFilterExpression filter, string condition)
        {
            int childrenCount = filter.Children.Count();
            if(childrenCount == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(filter), string.Format("Filter '{0}' condition has no children.", condition));
            }

            var children = filter.Children.ToList();
            for (int i = 0; i < children.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(string.Format(" {0} ", condition));
                }
                BuildGroupString(sb, children[i]);
            }
            
        }

        private void BuildGroupString(StringBuilder sb, IFilterExpression filter)
        {
            // Only nested And/Or groups get parentheses, which keeps their grouping inside the
            // parent; the root group is written bare.
            bool isGroup = filter is AndFilterExpression || filter is OrFilterExpression;
            if (isGroup)
            {
                sb.Append("(");
            }
            BuildFilterString(sb, filter);
            if (isGroup)
            {
                sb.Append(")");
            }
        }

        /// <summary>
        /// Field and value text are computed before the operator switch, so an unsupported operator
        /// throws before anything is appended to sb.
        /// </summary>
        private void BuildOperandString(StringBuilder sb, FilterOperand filterOperand, CompositeFilterExpression filter)
        {
            string op = "";
            string name = ParseLValue(filter.Left);
            string value = ParseRValue(filter.Right);

            switch (filterOperand)
            {
                case FilterOperand.Equals:
                    op = "Eq";
                    break;
                case FilterOperand.NotEquals:
                    op = "Ne";
                    break;
                case FilterOperand.GreaterThan:
                    op = "Gt";
                    break;
                case FilterOperand.GreaterThanOrEqual:
                    op = "Ge";
                    break;
                case FilterOperand.LessThan:
                    op = "Lt";
                    break;
                case FilterOperand.LessThanOrEqual:
                    op = "Le";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Filter - unexpected filterOperand encountered.");
            }
            // The value goes in exactly as ParseRValue returns it, with no quoting, so string
            // values appear bare in the clause.
            sb.Append(string.Format("{0} {1} {2}", name, op, value));
        }

        /// <summary>
        /// Returns an empty string when the node is not a PropertyNameNode or its name is blank,
        /// which leaves the field slot of the clause empty.
        /// </summary>
        private string ParseLValue(IFilterExpression condition)
        {
            string field = string.Empty;
            if (condition is PropertyNameNode)
            {
                var propNode = condition as PropertyNameNode;
                if (propNode != null && !string.IsNullOrWhiteSpace(propNode.PropertyName))
                {
                    field = GetFieldNameFromProperty(propNode.PropertyName);
                }
            }
            return field;
        }

        private string ParseRValue(IFilterExpression condition)
        {
            string val = string.Empty;
            if (condition is ValueNode)
            {
                var valNode = condition as ValueNode;
                if (valNode != null && valNode.Value != null)
                {
                    // A value whose text parses in the round-trip "o" format is treated as a
                    // timestamp: it is converted to UTC and written to whole seconds with a Z
                    // suffix. So a value carrying a +02:00 offset moves back two hours and loses
                    // its fraction of a second. Any other value is written with ToString.
                    if (DateTime.TryParseExact(valNode.Value.ToString(), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        val = date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                    else
                    {
                        val = valNode.Value.ToString();
                    }
                }
            }
            return val;
        }

        private string GetFieldNameFromProperty(string propertyName)
        { 
            if (propertyName == "ModifiedAt")
            {
                return ExchangeOnlineFields.ModifiedAt;
            }

            return propertyName;
        }

        #endregion
    }

}
