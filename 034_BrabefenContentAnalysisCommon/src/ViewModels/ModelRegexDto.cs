/*
 * Holds two dtos. ModelRegexDto ties a regex (id, name, pattern and optional visibility) to a
 * search term under its own ModelRegexId key. CustomExpressionDto is produced from a
 * CustomExpressionsInfo by a static factory.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get Model Regex Mapping
    /// Post Model Regex Mapping
    /// </summary>
    public class ModelRegexDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ModelRegexId { get; set; }

        public int RegexId { get; set; }

        public int SearchTermId { get; set; }

        public string Name { get; set; }

        public string RegularExpression { get; set; }

        public int? Visibility { get; set; }
    }

    public class CustomExpressionDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ExpressionId { get; set; }
        public string ExpressionName { get; set; }
        public string SearchTermName { get; set; }
        public string Result { get; set; }


        /// <summary>
        /// Copies the four fields into a new dto, and a null argument throws. The parameter is
        /// written as Models.CustomExpressionsInfo because this file imports only the Entities
        /// namespace, and the name resolves against the enclosing namespace.
        /// </summary>
        public static CustomExpressionDto FromCustomExpression(Models.CustomExpressionsInfo customExpressionsInfo)
        {
            return new CustomExpressionDto()
            {
                ExpressionId = customExpressionsInfo.ExpressionId,
                ExpressionName = customExpressionsInfo.ExpressionName,
                SearchTermName = customExpressionsInfo.SearchTermName,
                Result = customExpressionsInfo.Result
            };
        }
    }
}
