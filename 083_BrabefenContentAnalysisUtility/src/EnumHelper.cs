/*
 * Returns the text of an enum value's Description attribute, falling back to its name.
 */
using System;
using System.ComponentModel;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class EnumHelper
    {
        public static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            // A combined flags value or an undefined number has no matching field, so its ToString
            // text is returned.
            if (fi == null)
            {
                return value.ToString();
            }
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes == null || attributes.Length == 0)
            {
                return value.ToString();
            }

            return attributes[0].Description;
        }
    }
}
