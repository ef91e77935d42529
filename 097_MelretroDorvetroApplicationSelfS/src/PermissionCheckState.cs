/*
 * The outcome of a permission check, including the case where checking was impossible.
 */
namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    internal enum PermissionCheckState
    {
        Undefined,
        Passed,
        Failed,
        CheckNotPossible
    }
}
