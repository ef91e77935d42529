/*
 * A single job code, BatchUpload, fixed at the value 12.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum JobCode
    {
        BatchUpload = 12,
    }
}
