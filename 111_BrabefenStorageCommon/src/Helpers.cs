/*
 * Parses semicolon-separated key=value connection strings into a dictionary and reads typed values
 * from it. Optional keys give the type's default when absent or empty and throw the matching
 * parameter exception when malformed; GetNoEmptyValue treats absent or empty as a missing
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Brabefen.StorageCommon.Exceptions;

namespace Brabefen.StorageCommon
{
	public static class Helpers
	{
        public static int  ParseToInt(string strValue) {
            int retValue;
            int.TryParse(strValue,out retValue);
            return retValue;
        }

        public static string BuildFileSpec( string folder,string fileName)
        {
            var filePathStr = "";
            filePathStr += folder==null ? fileName : System.IO.Path.Combine(folder, fileName);
			// Whatever separator Path.Combine used, backslashes become forward slashes, so folder
			// "a\b" and "c.txt" give "a/b/c.txt".
			filePathStr = filePathStr.Replace("\\", "/");
            return filePathStr;
        }
		public static IDictionary<string, string> ParseConnectionData(string connectionString)
		{
			// Each match is one trimmed key and value ending at ';' or end of input, so " a = 1;
			// b=2" gives {a:"1", b:"2"}, and a repeated key makes ToDictionary throw.
			return Regex.Matches(connectionString, @"\s*(.*?)\s*=\s*(.*?)\s*(;|$)")
				   .OfType<Match>()
				   .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
		}
		public static V GetNoEmptyValue<K,V>(IDictionary<K,V> data, K key)
		{
			V value;
			if (!data.TryGetValue(key, out value) || string.IsNullOrEmpty(Convert.ToString(value)))
			{
				throw new MissingConnectionParameterError(key.ToString());
			}
			return value;
		}

		public static double GetDoubleValue<K>(IDictionary<K, string> data, K key)
		{
			string value;
			double result = 0;
			if (!data.TryGetValue(key, out value))
			{
				return result;
			}
			// Invariant culture with thousands separators allowed, so "1,234.5" parses as 1234.5,
			// while an empty value keeps 0.
			if (!string.IsNullOrEmpty(value.ToString()) && !double.TryParse(value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
			{
				throw new NumericParameterValueError(key.ToString(), value);
			}
			return result;
		}

		public static int GetIntValue<K>(IDictionary<K, string> data, K key)
		{
			string value;
			int result = 0;
			if (!data.TryGetValue(key, out value))
			{
				return result;
			}
			if (!string.IsNullOrEmpty(value.ToString()) && !int.TryParse(value.ToString(), out result))
			{
				throw new NumericParameterValueError(key.ToString(), value);
			}
			return result;
		}

		public static bool GetBoolValue(IDictionary<string, string> connectionData, string key)
		{
			string value;
			bool result = false;
			if (!connectionData.TryGetValue(key, out value))
			{
				return result;
			}
            // bool.TryParse ignores case, so "TRUE" is accepted but "yes" or "1" throws.
            if (!string.IsNullOrEmpty(value.ToString()) && !bool.TryParse(value.ToString(), out result))
			{
				throw new BooleanParameterValueError(key, value);
			}
			return result;
		}
	}
}
