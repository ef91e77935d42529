using System;

namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// Class contains extension methods.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Convert given object to string.
        /// </summary>
        /// <param name="value"></param>
        public static string ConvertToString(this object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Convert given object to boolean.
        /// </summary>
        /// <param name="value"></param>
        public static bool ConvertToBoolean(this object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value == DBNull.Value)
            {
                return false;
            }
            bool outValue;
            if (!bool.TryParse(ConvertToString(value), out outValue))
            {
                return false;
            }
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Convert given object to integer.
        /// </summary>
        /// <param name="value"></param>
        public static int ConvertToInt32(this object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }
    }
}
