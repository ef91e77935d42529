/*
 * Values start at 1, so default(AnalysisJobType), which is 0, has no name.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum AnalysisJobType
    {
        SingleFile = 1,

        MultipleFiles = 2
    }
}
