/*
 * Two outcome codes, where Success is zero and Error is negative one.
 */
namespace Brabefen.Azure
{
    public enum MethodResultCode
    {
        Error = -1,
        Success = 0
    }
}
