/*
 * Turns any object into a string. Both null and DBNull give an empty string.
 */
using System;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    internal static class ExtensionMethods
    {
        internal static string ConvertToString(this object value)
        {
            if (value == null) return string.Empty;
            if (value == DBNull.Value) return string.Empty;
            return Convert.ToString(value);
        }
    }
}
