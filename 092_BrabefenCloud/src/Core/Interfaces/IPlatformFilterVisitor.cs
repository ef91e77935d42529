using Brabefen.Cloud.Core.Server.Interfaces;
using System;

namespace Brabefen.Cloud.Core.Interfaces
{
    /// <summary>
    /// Interface to define Platform specific Query Filter Builders.
    /// </summary>
    public interface IPlatformFilterVisitor
    {
        /// <summary>
        /// Specifies a Platform specific Where Query String for the Query Filter.
        /// </summary>
        String FilterWhereClause { get; }

        /// <summary>
        /// Specifies a Platform specific Order By Query String for the Query Filter.
        /// </summary>
        String FilterOrderByClause { get; }

        /// <summary>
        /// Method to specify a Platform specific Where Query Filter String.
        /// </summary>
        Boolean ParseWhereString(IFilterExpression where);

        /// <summary>
        /// Method to specify a Platform specific Order By Query Filter String.
        /// </summary>
        Boolean ParseOrderByString(IFilterExpression orderBy);
    }
}
