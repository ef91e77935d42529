/*
 * How tags combine: None is the default at 0, then OR and AND.
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum TagOperator
    {
        None,
        OR,
        AND
    }
}
