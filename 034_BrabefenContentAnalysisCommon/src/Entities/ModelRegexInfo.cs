/*
 * Links a model ID to one regular expression string.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ModelRegexInfo
    {
        public int ModelID { get; set; }
        public string RegularExpression { get; set; }
    }
}
