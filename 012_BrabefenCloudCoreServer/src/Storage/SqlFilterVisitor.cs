/*
 * Translates a tree of filter expressions into SQL text fragments for a SELECT list, a WHERE
 * clause and an ORDER BY clause, each built in its own StringBuilder and read back through the
 * Filter*Clause properties. Each Parse method stores the entity type, resets its builder and hands
 * the tree to FilterToStringImpl. That method recurses by node type: And/Or nodes are
 * parenthesised, operation nodes get an operator between their operands, and property names become
 * bracketed column names found by reflection. Values become numbered @filterParamN placeholders
 * collected in FilterParameters, so values are never written into the SQL text itself.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using System.Reflection;
using System.Text;

namespace Brabefen.Cloud.Core.Server.Storage
{
    /// <summary>
    /// Class to convert a Filter Epxression into a SQL statement for Azure Storage
    /// </summary>
    public class SqlFilterVisitor
    {
        /// <summary>
        /// Parameters created for value nodes. Select and where parses replace this with a new
        /// list, so it holds the values of the latest such parse plus any added by a later ORDER BY
        /// parse.
        /// </summary>
        private List<SqlParameter> _params = new List<SqlParameter>();
        private int _parameterNameCounter = 1;
        private StringBuilder _sbSelectClause = new StringBuilder();
        private StringBuilder _sbWhereClause = new StringBuilder();
        private StringBuilder _sbOrderByClause = new StringBuilder();
        /// <summary>
        /// Type whose properties are searched when property names are turned into columns. Each
        /// Parse call sets it before recursion starts, because ParseLValue depends on it.
        /// </summary>
        private Type _entityType;


        /// <summary>
        /// Returns the live list rather than a copy, so a later select or where parse changes which
        /// list this property yields.
        /// </summary>
        public List<SqlParameter> FilterParameters { get { return _params; } }

        public string FilterSelectClause {get { return _sbSelectClause.ToString(); }}
        public string FilterWhereClause {get { return _sbWhereClause.ToString(); }}
        public string FilterOrderByClause {get { return _sbOrderByClause.ToString(); }}

        /// <summary>
        /// Default ctor.
        /// </summary>
        public SqlFilterVisitor()
        {

        }

        /// <summary>
        /// This method should converst the specified filter to a SQL SELECT clause for Azure Storage.
        /// </summary>
        /// <param name="filter">The filter.</param>
        public bool ParseSelectFilter(IFilterExpression filter, Type entityType)
        {
            if (filter == null)
            {
                return false;
            }

            // Unlike the WHERE parse, the counter is not reset here, so placeholder numbers
            // continue from any earlier parse.
            _entityType = entityType;
            _params = new List<SqlParameter>();
            _sbSelectClause.Clear();
            FilterToStringImpl(_sbSelectClause, filter);

            return true;
        }

        /// <summary>
        /// This method should converst the specified filter to a SQL WHERE clause for Azure Storage.
        /// </summary>
        /// <param name="filter">The filter.</param>
        public bool ParseWhereFilter(IFilterExpression filter, Type entityType)
        {
            if (filter == null)
            {
                return false;
            }

            _entityType = entityType;
            _params = new List<SqlParameter>();
            _parameterNameCounter = 1;
            _sbWhereClause.Clear();
            // Example: And(Equals(Name, "x"), GreaterThan(Age, 5)), with columns resolving to Name
            // and Age, yields " WHERE  ([Name] = @filterParam1 AND [Age] > @filterParam2) " with
            // two parameters.
            _sbWhereClause.Append(" WHERE ");
            FilterToStringImpl(_sbWhereClause, filter);

            return true;
        }

        /// <summary>
        /// This method should converst the specified filter to a SQL ORDER BY clause for Azure Storage.
        /// </summary>
        /// <param name="filter">The filter.</param>
        public bool ParseOrderByFilter(IFilterExpression filter, Type entityType)
        {
            if (filter == null)
            {
                return false;
            }

            _entityType = entityType;
            // Neither the parameter list nor the counter is reset, so parameters from a preceding
            // WHERE parse remain available. Example output: " ORDER BY [Name] Asc  , [Age] Desc ".
            _sbOrderByClause.Clear();
            _sbOrderByClause.Append(" ORDER BY ");
            FilterToStringImpl(_sbOrderByClause, filter);

            return true;
        }


        /// <summary>
        /// Recursively processes the source expression and converts it into a filter string.
        /// </summary>
        /// <param name="sb">The output StringBuilder containing the resulting filter expression.</param>
        /// <param name="filter">The input filter expression to be processed.</param>
        private void FilterToStringImpl(StringBuilder sb, IFilterExpression filter)
        {
            // A missing child appends nothing, so absent operands simply vanish from the text.
            if (filter == null)
            {
                return;
            }

            //handle And Filter
            if (filter is AndFilterExpression)
            {
                // Type checks run in a fixed order and the first match wins. A node matching none
                // appends nothing. Empty And/Or nodes throw instead of emitting "()".
                if (filter.Children.Count() == 0)
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor 'And' condition has no children.");

                sb.AppendFormat(" (");
                AppendChildren(sb, filter, " AND ");
                sb.AppendFormat(") ");
                return;
            }

            //handle Or Filter
            if (filter is OrFilterExpression)
            {
                if (filter.Children.Count() == 0)
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor 'Or' condition has no children.");

                sb.AppendFormat(" (");
                AppendChildren(sb, filter, " OR ");
                sb.AppendFormat(") ");
                return;
            }

            // Operands
            if (filter is IOperationExpression)
            {               
                var op = filter as IOperationExpression;
                var c = filter as CompositeFilterExpression;
                // Unary operators render only their one present operand followed by the operator.
                // For example, IsNull on Name gives "[Name] IS NULL ", and Right is used when Left
                // is null.
                if (c.IsUnary)
                {
                    if (c.Left != null)
                        FilterToStringImpl(sb, c.Left);
                    else
                        FilterToStringImpl(sb, c.Right);

                    sb.AppendFormat(" {0} ", GetOperandString(op.Operand));

                }
                else
                {
                    // Binary operators render as left, operator, right, with single spaces around
                    // the operator.
                    FilterToStringImpl(sb, c.Left);
                    sb.AppendFormat(" {0} ", GetOperandString(op.Operand));
                    FilterToStringImpl(sb, c.Right);
                }
                return;
            }

            // Functions
            if (filter is IFunctionExpression)
            {
                if (filter.Children.Count() == 0)
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor 'Function' condition has no children.");

                var fxn = filter as IFunctionExpression;
                sb.AppendFormat("{0} (", GetFunctionString(fxn.Function));

                // CHARINDEX is 1-based and returns 0 when the text is absent, so subtracting 1
                // yields a 0-based index or -1. For example, "lo" in "hello" gives 4 - 1 = 3.
                var iaf = fxn as IndexOfExpression;
                if (iaf != null)
                {
                    FilterToStringImpl(sb,iaf.SearchText);
                    sb.Append(", ");
                    FilterToStringImpl(sb, iaf.SearchLocation);
                    sb.Append(" ) - 1");
                }
                else
                {
                    // Other functions render only their first child, for example "LOWER ([Name] )
                    // ".
                    FilterToStringImpl(sb, fxn.Children.FirstOrDefault());
                    sb.Append(" ) ");
                }
                return;
            }

            //order by
            if (filter is OrderExpression)
            {
                var order = filter as OrderExpression;

                // An order term with a blank property name is skipped entirely. Otherwise the
                // column is written and then the direction.
                if (!String.IsNullOrWhiteSpace(order.PropertyName))
                {
                    FilterToStringImpl(sb, order.Left);
                    FilterToStringImpl(sb, order.Right);
                }
                
                return;
            }

            //order by
            if (filter is OrderByExpression)
            {
                if (filter.Children.Count() == 0)
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor 'OrderBy' condition has no children.");

                AppendChildren(sb, filter, " , ");
                return;
            }

            //Select
            if (filter is SelectExpression)
            {
                // Select columns are listed with " , " between them and no surrounding
                // parentheses.
                AppendChildren(sb, filter, " , ");
                return;
            }
            
            //Other leaf types
            if (filter is PropertyNameNode)
            {
                ParseLValue(sb, filter);
                return;
            }

            if (filter is ValueNode ||
                filter is DirectionNode)
            {
                ParseRValue(sb, filter);
                return;
            }
        }

        /// <summary>
        /// Parses the R-value, which is either a direction node or a value node.
        /// </summary>
        /// <param name="sb">The current SQL-like string.</param>
        /// <param name="condition">The current condition expression.</param>
        private string ParseRValue(StringBuilder sb, IFilterExpression condition)
        {
            string paramName = string.Empty;
            if (condition is DirectionNode)
            {
                var direction = condition as DirectionNode;
                // Any direction other than Asc is written as Desc.
                paramName = string.Format(" {0} ", (direction.Direction == OrderByDirection.Asc) ? "Asc" : "Desc");          
            }
            else if (condition is ValueNode)
            {
                var value = condition as ValueNode;
                // A null value appends an empty string, adds no parameter and does not advance the
                // counter. IsNull/IsNotNull therefore render without a trailing operand.
                if (value != null && value.Value != null)
                {
                    paramName = String.Format("@filterParam{0}", _parameterNameCounter++);
                    // The placeholder in the SQL keeps its "@" prefix, but the parameter itself is
                    // created with the name stripped of it, for example "filterParam1".
                    var param = SqlUtilities.GetSqlParameter(paramName.TrimStart('@'), value.Value);
                    _params.Add(param);
                    
                }
            }

            sb.Append(paramName);
            return paramName;
            
        }


        /// <summary>
        /// Parses the L-value of the filter expression, i.e. a Property name (column).
        /// </summary>
        /// <param name="sb">The current SQL-like string.</param>
        /// <param name="condition">The current condition expression.</param>
        private string ParseLValue(StringBuilder sb, IFilterExpression condition)
        {
            string columnName = string.Empty;
            if (condition is PropertyNameNode)
            {
                var pnode = condition as PropertyNameNode;
                // A blank property name appends nothing and returns an empty string.
                if(pnode != null && !String.IsNullOrWhiteSpace(pnode.PropertyName))
                {
                    try
                    {
                        columnName = ColumnAttribute.GetColumnName(FindProperty(_entityType, pnode));
                        sb.AppendFormat("[{0}]", columnName );
                    }
                    catch (ArgumentNullException)
                    {
                        // An ArgumentNullException from the column lookup is rethrown as
                        // InvalidOperationException naming the entity type and the requested
                        // property.
                        throw new InvalidOperationException(String.Format("SqlFilterVisitor.ParseLeaf cannot get a column name for entity property '{0}.{1}' property did not exist.", _entityType.Name, pnode.PropertyName));
                    }
                }
            }
            return columnName;
        }

        private PropertyInfo FindProperty(Type _entityType, PropertyNameNode property)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

            // An alias match takes precedence over a property whose actual name equals the
            // requested text.
            var prop = FindByPropertyAlias(_entityType, property);

            if (prop == null)
                prop = _entityType.GetProperty(property.PropertyName, flags);

            return prop;
        }

        private PropertyInfo FindByPropertyAlias(Type _entityType, PropertyNameNode property)
        {
            // Searches public and non-public instance properties and returns the first one whose
            // non-inherited PropertyAliasAttribute contains the requested name, or null.
            return _entityType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(prop => prop.IsDefined(typeof(PropertyAliasAttribute), false)
                    && prop.GetCustomAttribute<PropertyAliasAttribute>()
                    .ContainsPropertyAlias(property.PropertyName))
                .FirstOrDefault();
        }

        /// <summary>
        /// Converts the specified operator to a SQL equivalent.
        /// </summary>
        /// <param name="filterOperand">The orerator.</param>
        private string GetOperandString(FilterOperand filterOperand)
        {
            string opString = "";
            switch (filterOperand)
            {
                case FilterOperand.Equals:
                    opString = "=";
                    break;
                case FilterOperand.NotEquals:
                    opString = "!=";
                    break;
                case FilterOperand.GreaterThan:
                    opString = ">";
                    break;
                case FilterOperand.GreaterThanOrEqual:
                    opString = ">=";
                    break;
                case FilterOperand.LessThan:
                    opString = "<";
                    break;
                case FilterOperand.LessThanOrEqual:
                    opString = "<=";
                    break;
                case FilterOperand.StringContains:
                    // Only the keyword is emitted here; no wildcard characters are added, so any
                    // pattern must come from the right-hand operand's value.
                    opString = "LIKE";
                    break;
                case FilterOperand.IsNull:
                    opString = "IS NULL";
                    break;
                case FilterOperand.IsNotNull:
                    opString = "IS NOT NULL";
                    break;
                // Any operand not listed aborts the whole translation rather than emitting partial
                // SQL.
                default:
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor - unexpected filterOperand encountered.");
            }
            return opString;
        }


        /// <summary>
        /// Converts the specified function to a SQL equivalent.
        /// </summary>
        /// <param name="filterFunction">The function.</param>
        private string GetFunctionString(FilterFunction filterFunction)
        {
            string func = string.Empty;
            switch (filterFunction)
            {
                case FilterFunction.StringToLower:
                    func = "LOWER";
                    break;
                case FilterFunction.StringToUpper:
                    func = "UPPER";
                    break;
                case FilterFunction.IndexOf:
                    func = "CHARINDEX";
                    break;
                // Any other function aborts the translation, just as unknown operands do.
                default:
                    throw new ArgumentOutOfRangeException("SqlFilterVisitor - unexpected filterFunction encountered.");
            }

            return func;
        }


        /// <summary>
        /// Appends the specific string to all children of a filter expression except after the last one.
        /// </summary>
        /// <param name="sb">The current SQL-like string.</param>
        /// <param name="filter">The current filter expression.</param>
        /// <param name="insert">The inserted string between the children.</param>
        private void AppendChildren(StringBuilder sb, IFilterExpression filter, string insert)
        {
            // Children must be non-empty, because Last() throws on an empty sequence. The skip
            // test compares references, so if the last child instance also appears earlier in the
            // list, that earlier occurrence gets no separator either.
            var lastChildOfAndExpression = filter.Children.Last();
            foreach (var child in filter.Children)
            {
                FilterToStringImpl(sb, child);
                if (child != lastChildOfAndExpression)
                {
                    sb.Append(insert);
                }
            }             
        }
    }
}
