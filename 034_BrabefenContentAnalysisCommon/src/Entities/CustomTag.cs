/*
 * Wraps a single tag string; FileResult carries a list of these.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CustomTag
    {
        public string Tag { get; set; }
    }
}
