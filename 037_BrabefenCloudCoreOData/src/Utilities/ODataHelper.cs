using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.AspNet.OData.Query;
using Brabefen.Cloud.Core.Server.Storage;
using Microsoft.OData.UriParser;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Reflection;
using Microsoft.OData.Edm;

namespace Brabefen.Cloud.Core.OData.Utilities
{
    /// <summary>
    /// The Utility class to aid in OData querying and result processing.
    /// </summary>
    public static class ODataHelper
    {
        /// <summary>
        /// Sanitizes the raw odata query string.
        /// </summary>
        /// <param name="odataQueryText">The odata query text.</param>
        /// <returns>A sanitized odata query string</returns>
        public static string SanitizeODataQueryString(string odataQueryText)
        {
            if (odataQueryText != null)
            {
                //Remove the beginning question mark, if any
                odataQueryText = odataQueryText.TrimStart('?', ' ');

                //match everything before the '=' so we could have '$filter' or '$filter1'
                //and match as filter1 is invalid, but should not really be so.
                odataQueryText = Regex.Replace(odataQueryText, @"\$filter[^=]*=", "$filter=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$skip[^=]*=", "$skip=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$top[^=]*=", "$top=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$count[^=]*=", "$count=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$orderby[^=]*=", "$orderby=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$select[^=]*=", "$select=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$expand[^=]*=", "$expand=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$search[^=]*=", "$search=");
                odataQueryText = Regex.Replace(odataQueryText, @"\$format[^=]*=", "$format=");
            }

            return odataQueryText;
        }

        #region Query Options Converters

        /// <summary>
        /// Translate ODataQueryOptions(WebApi) into a IQueryOptions(Storage)
        /// </summary>
        public static IQueryOptions GetQueryOptions(this ODataQueryOptions options)
        {
            Guard.ArgumentNotNull(options, "options");

            IQueryOptions queryOptions = FilterBuilder.QueryOptions();

            var translator = new NodeToFilterConverter();
            var dtoType = getDTOTypeForOptions(options);

            if (options.SelectExpand != null)
            {
                ParseSelectFilter(queryOptions, options.SelectExpand.SelectExpandClause, dtoType, translator);
            }

            if (options.Filter != null)
            {
                ParseWhereFilter(queryOptions, options.Filter.FilterClause, translator);
            }

            if (options.OrderBy != null)
            {
                ParseOrderBy(queryOptions, options.OrderBy.OrderByClause, translator);
            }

            if (options.Top != null)
            {
                ParseTop(queryOptions, options.Top.Value);
            }

            if (options.Skip != null)
            {
                ParseSkip(queryOptions, options.Skip.Value);
            }

            return queryOptions;
        }

        /// <summary>
        /// Parses the select filter.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <param name="selectExpandClause">The select expand clause.</param>
        /// <param name="dtoType">Type of the dto.</param>
        /// <param name="translator">The translator.</param>
        private static void ParseSelectFilter(IQueryOptions queryOptions, SelectExpandClause selectExpandClause, Type dtoType, NodeToFilterConverter translator)
        {
            if (selectExpandClause != null)
            {
                var selectProperties = new List<PropertyNameNode>();

                foreach (var selectItem in selectExpandClause.SelectedItems)
                {
                    //is this a selected property
                    if (selectItem is PathSelectItem)
                    {
                        var selectPathItem = selectItem as PathSelectItem;
                        var property = ((ODataPath)selectPathItem.SelectedPath).FirstSegment as PropertySegment;
                        if (property != null)  //not a Navigation Property
                        {
                            //First check if the corresponding DTO field has any Storage Ignore attribution and throw out if so.
                            //because otherwise, by parsing and adding the property to select, it'll be added to storage layer
                            //query but never get populated in result. result is populated as query has Select.
                            if (!isIgnored(dtoType, property.Property.Name))
                            {
                                selectProperties.Add(FilterBuilder.Property(property.Property.Name));
                            }
                        }
                    }
                    //Otherwise it must be an expand property
                    else if (selectItem is ExpandedNavigationSelectItem)
                    {
                        var expandedNavigationItem = selectItem as ExpandedNavigationSelectItem;

                        var navigationPropertySegment = ((ODataPath)expandedNavigationItem.PathToNavigationProperty).FirstSegment as NavigationPropertySegment;
                        if (navigationPropertySegment != null)
                        {
                            var expandQueryOptions = FilterBuilder.ExpandQueryOptions();

                            //First check if the corresponding DTO field has any Storage Ignore attribution and throw out if so.
                            //because otherwise, by parsing and adding the property to select, it'll be added to storage layer
                            //query but never get populated in result. result is populated as query has Select.
                            if (!isIgnored(dtoType, navigationPropertySegment.NavigationProperty.Name))
                            {
                                expandQueryOptions.NavigationProperty = FilterBuilder.Property(navigationPropertySegment.NavigationProperty.Name);
                            }

                            var propType = GetInstanceType(expandedNavigationItem.NavigationSource.Type);

                            //parse the expand properties
                            ParseSelectFilter(expandQueryOptions, expandedNavigationItem.SelectAndExpand, propType, translator);

                            //Parse expand filter clause
                            ParseWhereFilter(expandQueryOptions, expandedNavigationItem.FilterOption, translator);

                            //Parse expand orderby clause
                            ParseOrderBy(expandQueryOptions, expandedNavigationItem.OrderByOption, translator);

                            //Parse expand top clause
                            ParseTop(expandQueryOptions, Convert.ToInt32(expandedNavigationItem.TopOption));

                            //Parse expand skip clause
                            ParseSkip(expandQueryOptions, Convert.ToInt32(expandedNavigationItem.SkipOption));

                            //add to the parent query
                            queryOptions.AddExpandQueryOptions(expandQueryOptions);
                        }
                    }
                }

                //finally add all the select properties
                if (selectProperties.Count > 0)
                {
                    queryOptions.Select = FilterBuilder.Select(selectProperties);
                }
            }
        }


        /// <summary>
        /// Retrieve the Generic Argument Type, if any, that's specified for the ODataQueryOption by the controller.
        /// Controller specifies a List of T, where T is a DTO that's defined in some assembly. Because we need
        /// the DTO type in order to check the attribution, we must go get that DTO type and then, eventually
        /// find the DTO's field type so as to understand the information on the field.
        /// </summary>
        /// <param name="options">The options.</param>
        private static Type getDTOTypeForOptions(ODataQueryOptions options)
        {
            Type genericArgType = null;
            var typeArgs = options.GetType().GetGenericArguments();

            if (typeArgs != null && typeArgs.Length > 0)
            {
                genericArgType = typeArgs[0];
            }
            return genericArgType;
        }

        /// <summary>
        /// Gets the .net type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <exception cref="System.InvalidOperationException">The TypeKind is not a collection.</exception>
        private static Type GetInstanceType(IEdmType type)
        {
            Type instanceType = null;

            switch (type.TypeKind)
            {
                case EdmTypeKind.Collection:
                    {
                        instanceType = GetType((type as IEdmCollectionType).ElementType.Definition.FullTypeName());
                    }
                    break;
                default:
                    {
                        throw new InvalidOperationException(string.Format("GetInstanceType for TypeKind {0} is not supported.", type.TypeKind));
                    }
            }
            return instanceType;
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <param name="typeName">The type name with naming space and class name.</param>
        private static Type GetType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null)
            {
                return type;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// If the StorageLayer's attribute "Ignore" has been attached to the property DTO,
        /// we won't add it to our selection list.
        /// </summary>
        /// <param name="genericArgType">The DTO type, i.e., the T in List(of T)</param>
        /// <param name="propName">The property name.</param>
        private static bool isIgnored(Type genericArgType, string propName)
        {
            if (genericArgType != null)
            {
                var propertyInfo = genericArgType.GetProperty(propName);
                if (propertyInfo != null)
                {
                    if (Attribute.IsDefined(propertyInfo, typeof(StorageIgnoreAttribute), true))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the where filter.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <param name="filterClause">The filter clause.</param>
        /// <param name="translator">The translator.</param>
        private static void ParseWhereFilter(IQueryOptions queryOptions, FilterClause filterClause, NodeToFilterConverter translator)
        {
            if (filterClause != null)
            {
                queryOptions.Where = filterClause.Expression.Accept(translator);
            }
        }

        /// <summary>
        /// Parses the order by.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <param name="orderByClause">The order by clause.</param>
        /// <param name="translator">The translator.</param>
        private static void ParseOrderBy(IQueryOptions queryOptions, OrderByClause orderByClause, NodeToFilterConverter translator)
        {
            if (orderByClause != null)
            {
                queryOptions.OrderBy = translator.TranslateOrderBy(orderByClause);
            }
        }

        /// <summary>
        /// Parses the top.
        /// Sets the value to the QueryOption if it's greater than 0.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <param name="top">The top.</param>
        private static void ParseTop(IQueryOptions queryOptions, int top = 0)
        {
            if (top > 0) queryOptions.Top = top;
        }

        /// <summary>
        /// Parses the skip.
        /// Sets the value to the QueryOption if it's greater than 0.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <param name="skip">The number of records to be skipped.</param>
        private static void ParseSkip(IQueryOptions queryOptions, int skip = 0)
        {
            if (skip > 0) queryOptions.Skip = skip;
        }

        #endregion

    }
}
