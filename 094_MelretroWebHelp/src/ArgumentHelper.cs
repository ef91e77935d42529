using System;

namespace Melretro.WebHelp
{
    internal static class ArgumentHelper
    {
        public static void AssertNotNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void AssertNotNullOrEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Value cannot be null or empty.", name);
        }

        public static void AssertNotOutOfRange(int value, int minimum, int maximum, string name)
        {
            if (value < minimum || value > maximum)
                throw new ArgumentOutOfRangeException(name, value, string.Format("Value must be between {0} and {1}.", minimum, maximum));
        }
    }
}
