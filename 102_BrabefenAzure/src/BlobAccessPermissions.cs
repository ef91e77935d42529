/*
 * Bit flags for blob access that combine with bitwise OR, so Read|Write gives 3.
 */
using System;

namespace Brabefen.Azure
{
    [Flags]
    public enum BlobAccessPermissions
    {
        None = 0,
        Read = 1,
        Write = 2,
        Delete = 4,
        List = 8
    }
}
