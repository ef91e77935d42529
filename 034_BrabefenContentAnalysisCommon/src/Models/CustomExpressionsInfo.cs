/*
 * Plain holder for a custom expression's id, name, search-term name and result, which are copied
 * into CustomExpressionDto.
 */
namespace Brabefen.ContentAnalysis.Common.Models
{
    public class CustomExpressionsInfo
    {

        public int ExpressionId { get; set; }
        public string ExpressionName { get; set; }

        public string SearchTermName { get; set; }

        public string Result { get; set; }
    }
}
