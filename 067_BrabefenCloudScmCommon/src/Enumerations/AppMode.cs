/*
 * Deployment modes numbered from 1; the default value 0 names no member.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum AppMode
    {
        Cloud = 1,

        OnPrem = 2
    }
}
