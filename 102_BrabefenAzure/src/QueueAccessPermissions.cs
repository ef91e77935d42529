/*
 * Bit flags for queue access that combine with bitwise OR, so Read|Add|ProcessMessages gives 11.
 */
using System;

namespace Brabefen.Azure
{
    [Flags]
    public enum QueueAccessPermissions
    {
        None = 0,
        Read = 1,
        Add = 2,
        Update = 4,
        ProcessMessages = 8
    }
}
