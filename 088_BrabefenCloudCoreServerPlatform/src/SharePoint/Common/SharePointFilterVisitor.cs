/*
 * Translates a platform filter expression tree into a CAML query fragment for SharePoint.
 * ParseWhereString wraps the output in a Where element and passes the root to BuildFilterString,
 * which dispatches on node type: And and Or nodes go to BuildConditionString, comparisons to
 * BuildOperandString, and ParseLValue and ParseRValue write the FieldRef and Value elements. Text
 * accumulates in StringBuilders that are never cleared, so a second successful ParseWhereString
 * call appends a second Where block. Date values are converted to the site's time zone through
 * OperationScope.Current, which must be active while parsing. Sorting is rejected.
 */
namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Security;
    using System.Text;

    using Interfaces;
    using Microsoft.SharePoint.Client;

    using Server.Storage;

    internal class SharePointFilterVisitor : Brabefen.Cloud.Core.Interfaces.IPlatformFilterVisitor
    {
        #region Public Properties

        /// <summary>
        /// Rebuilt from the builder on each read; stays empty until ParseWhereString succeeds.
        /// </summary>
        public string FilterWhereClause
        {
            get { return this._sbWhereClause.ToString(); }
        }

        /// <summary>
        /// Nothing writes to this builder, so this clause is always empty.
        /// </summary>
        public string FilterOrderByClause { get { return this._sbOrderByClause.ToString(); } }

        #endregion

        #region Private Fields

        private StringBuilder _sbWhereClause = new StringBuilder();
        private StringBuilder _sbOrderByClause = new StringBuilder();

        #endregion

        public SharePointFilterVisitor()
        {
        }

        #region Implementation of IPlatformFilterVisitor
        public bool ParseWhereString(IFilterExpression where)
        {
            // A null filter or one with no children returns false and writes nothing, not even the
            // Where tags.
            if (where == null || where.Children.Count() == 0)
            {
                return false;
            }
            this._sbWhereClause.Append("<Where>");
            this.BuildFilterString(this._sbWhereClause, where);
            this._sbWhereClause.Append("</Where>");
            return true;
        }

        public bool ParseOrderByString(IFilterExpression orderBy)
        {
            throw new NotSupportedException("Sorting is not supported.");
        }
        #endregion

        #region Recursive Call
        private void BuildFilterString(StringBuilder sb, IFilterExpression filter)
        {
            if (filter == null)
            {
                return;
            }
            // Types are tested in this order, so a node matching several takes the first branch; a
            // node matching none adds nothing.
            if (filter is AndFilterExpression)
            {
                this.BuildConditionString(sb, filter, Conditions.And);
            }
            else if (filter is OrFilterExpression)
            {
                this.BuildConditionString(sb, filter, Conditions.Or);
            }
            else if (filter is IOperationExpression)
            {
                var operation = filter as IOperationExpression;
                // BuildOperandString reads Left and Right from this cast, so an operation node
                // must also be a CompositeFilterExpression.
                var filterCopy = filter as CompositeFilterExpression;
                this.BuildOperandString(sb, operation.Operand, filterCopy); //Operation - Eq,Gt,Lt.
            }
            else if (filter is PropertyNameNode)
            {
                sb.Append(this.ParseLValue(filter));
            }
            else if (filter is ValueNode)
            {
                sb.Append(this.ParseRValue(filter));
            }
        }

        /// <summary>
        /// CAML And and Or elements take exactly two children, so longer lists are nested into a
        /// left-leaning binary tree, and a single child is written with no wrapper. Zero children
        /// throws.
        /// </summary>
        private void BuildConditionString(StringBuilder sb, IFilterExpression filter, string condition)
        {
            var len = filter.Children.Count();
            if (len == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(filter), string.Format("Filter '{0}' condition has no children.", condition));
            }
            var list = filter.Children.ToList();
            switch (len)
            {
                case 1:
                    this.BuildFilterString(sb, list[0]);
                    break;
                case 2:
                    sb.Append("<" + condition + ">");
                    this.BuildFilterString(sb, list[0]);
                    this.BuildFilterString(sb, list[1]);
                    sb.Append("</" + condition + ">");
                    break;
                default:
                    //Divide and create the query in a conditional and binary tree.
                    for (int j = 1; j < len; j++)
                    {
                        sb.Append("<" + condition + ">");
                    }
                    this.BuildFilterString(sb, list[0]);
                    for (int i = 1; i < len; i++)
                    {
                        this.BuildFilterString(sb, list[i]);
                        sb.Append("</" + condition + ">");
                    }
                    break;
            }
        }

        private void BuildOperandString(StringBuilder sb, FilterOperand filterOperand, CompositeFilterExpression filter)
        {
            var operandString = "";
            // Either side comes back empty when its node is not of the expected type.
            var conditionString = this.ParseLValue(filter.Left) + this.ParseRValue(filter.Right);
            switch (filterOperand)
            {
                case FilterOperand.Equals:
                    operandString = "<Eq>" + conditionString + "</Eq>";
                    break;
                case FilterOperand.NotEqual:
                    operandString = "<Neq>" + conditionString + "</Neq>";
                    break;
                case FilterOperand.GreaterThan:
                    operandString = "<Gt>" + conditionString + "</Gt>";
                    break;
                case FilterOperand.GreaterThanOrEqual:
                    operandString = "<Geq>" + conditionString + "</Geq>";
                    break;
                case FilterOperand.LessThan:
                    operandString = "<Lt>" + conditionString + "</Lt>";
                    break;
                case FilterOperand.LessThanOrEqual:
                    operandString = "<Leq>" + conditionString + "</Leq>";
                    break;
                case FilterOperand.StringContains:
                    {
                        // Strips one % directly after an opening tag or before a closing tag: a
                        // value of %abc% ends up as abc inside the Value element.
                        operandString = "<Contains>" + conditionString.Replace(">%", ">").Replace("%<", "<") + "</Contains>";
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException("Filter - unexpected filterOperand encountered.");
            }
            sb.Append(operandString);
        }

        private string ParseLValue(IFilterExpression condition)
        {
            var left = string.Empty;
            if (condition is PropertyNameNode)
            {
                var nameNode = condition as PropertyNameNode;
                // A blank or missing property name yields an empty string, so the comparison is
                // written without a FieldRef.
                if (nameNode != null && !string.IsNullOrWhiteSpace(nameNode.PropertyName))
                {
                    left = string.Format("<FieldRef Name='{0}'></FieldRef>", this.GetFieldNameFromProperty(nameNode.PropertyName));
                }
            }
            return left;
        }

        private string ParseRValue(IFilterExpression condition)
        {
            var right = string.Empty;
            if (condition is ValueNode)
            {
                var valueNode = condition as ValueNode;
                if (valueNode != null && valueNode.Value != null)
                {
                    DateTime date;
                    // Only text that parses in round-trip ("o") format is treated as a date;
                    // everything else, numbers included, is written as escaped Lookup text.
                    if (DateTime.TryParseExact(valueNode.Value.ToString(), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        // Any Kind other than Utc is converted first, so ConvertToSPSiteDatetime
                        // always receives UTC input; the output format then drops fractional
                        // seconds.
                        if (date.Kind != DateTimeKind.Utc)
                        {
                            date = date.ToUniversalTime();
                        }
                        right = string.Format("<Value Type='DateTime' IncludeTimeValue='TRUE'>{0}</Value>", this.ConvertToSPSiteDatetime(date).ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    }
                    else
                    {
                        // SecurityElement.Escape replaces XML special characters, so a<b becomes
                        // a&lt;b and the markup stays well formed.
                        right = string.Format("<Value Type='Lookup'>{0}</Value>", SecurityElement.Escape(valueNode.Value.ToString()));
                    }
                }
            }
            return right;
        }

        /// <summary>
        /// One server round trip per call: the conversion is evaluated only by ExecuteQuery, and
        /// result.Value is read after it because the ClientResult is filled then.
        /// </summary>
        private DateTime ConvertToSPSiteDatetime(DateTime utcDate)
        {
            var result = OperationScope.Current.ClientContext.Web.RegionalSettings.TimeZone.UTCToLocalTime(utcDate);
            OperationScope.Current.ClientContext.ExecuteQuery();
            return result.Value;
        }

        /// <summary>
        /// Maps the platform's query option names to SharePoint internal field names; any other
        /// name passes through unchanged and is used as a field name directly.
        /// </summary>
        private string GetFieldNameFromProperty(string propertyName)
        {
            switch (propertyName)
            {
                case PlatformQueryOptions.ItemName:
                    return SPFields.Name;
                case PlatformQueryOptions.FileExt:
                    return SPFields.FileType;
                case PlatformQueryOptions.ItemType:
                    return SPFields.ItemType;
                case PlatformQueryOptions.CreatedAt:
                    return SPFields.CreatedAt;
                case PlatformQueryOptions.ModifiedAt:
                    return SPFields.ModifiedAt;
                case PlatformQueryOptions.Size:
                    return SPFields.Size;
                case PlatformQueryOptions.CreatedBy:
                    return SPFields.CreatedBy;
                case PlatformQueryOptions.ModifiedBy:
                    return SPFields.ModifiedBy;
                case PlatformQueryOptions.ContainerId:
                    return SPFields.FileDirRef;
                default:
                    return propertyName;
            }
        }
        #endregion

        #region Private Structs

        /// <summary>
        /// Internal field names, the form CAML FieldRef elements use, not display names.
        /// </summary>
        private struct SPFields
        {
            internal const string Name = "FileLeafRef";
            internal const string FileType = "File_x0020_Type";
            internal const string ItemType = "FSObjType";
            internal const string CreatedAt = "Created";
            internal const string ModifiedAt = "Modified";
            internal const string Size = "File_x0020_Size";
            internal const string CreatedBy = "Created_x0020_By";
            internal const string ModifiedBy = "Modified_x0020_By";
            internal const string FileDirRef = "FileDirRef";
        }

        private struct Conditions
        {
            internal const string And = "And";
            internal const string Or = "Or";
        }
        #endregion
    }
}
