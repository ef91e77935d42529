/*
 * Packs a string dictionary into one string of key:=value pairs joined by :: and unpacks it again.
 * For {a:1, b:2}, AssignCustomFieldsValue gives "a:=1::b:=2"; GetCustomFieldsValue splits that
 * back, and RetriveCustomFields picks named keys out of the unpacked result. A key or value that
 * itself contains :: or := does not survive the round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class CustomFieldsHelper
    {
        private static string _customFieldsSeperator = "::";
        private static string _customFieldsKeyValueSeperator = ":=";
        public static string AssignCustomFieldsValue(Dictionary<string, string> customFieldsList)
        {
            var customFieldsBuilder = new StringBuilder();
            
            foreach (var customField in customFieldsList)
            {
                // The separator goes only between pairs, so an empty dictionary gives an empty
                // string.
                if (customFieldsBuilder.Length > 0)
                {
                    customFieldsBuilder.Append(_customFieldsSeperator);
                }
                customFieldsBuilder.Append(customField.Key);
                customFieldsBuilder.Append(_customFieldsKeyValueSeperator);
                customFieldsBuilder.Append(customField.Value);
            }

            return customFieldsBuilder.ToString();
        }

        public static Dictionary<string, string> GetCustomFieldsValue(string customFieldsValue)
        {
            var customFieldsDictionary = new Dictionary<string, string>();
            // Empty pieces from leading, trailing or doubled separators are dropped; an empty
            // string gives an empty dictionary.
            var kvpStrings = customFieldsValue.Split(new string[] { _customFieldsSeperator }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var customField in kvpStrings)
            {
                var split = customField.Split(new string[] { _customFieldsKeyValueSeperator }, StringSplitOptions.None);
                // A piece without exactly one := is skipped, and the first occurrence of a key
                // wins: "a:=1::b:=2::a:=3::c" gives {a:1, b:2}.
                if (split.Length == 2 && !customFieldsDictionary.ContainsKey(split[0]))
                {
                    customFieldsDictionary.Add(split[0], split[1]);
                }
            }
            return customFieldsDictionary;
        }

        public static Dictionary<string, string> RetriveCustomFields(string customFieldsValue, params string[] keys)
        {
            var customFileds = GetCustomFieldsValue(customFieldsValue);
            var retriveCustomFileds = new Dictionary<string, string>();
            foreach (string key in keys)
            {
                // Throws on the first requested key that is absent; a key requested twice is added
                // once.
                if (!customFileds.ContainsKey(key))
                {
                    throw new Exception(string.Format("{0} could not found.", key));
                }
                if (!retriveCustomFileds.ContainsKey(key))
                {
                    retriveCustomFileds.Add(key, customFileds[key]);
                }
            }
            return retriveCustomFileds;
        }
    }
}
