using System;

namespace Brabefen.Utilities
{
    public static class GuidExtensions
    {
        /// <summary>Whether the text is a GUID (with or without braces).</summary>
        public static bool IsGuid(this string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }
    }
}
