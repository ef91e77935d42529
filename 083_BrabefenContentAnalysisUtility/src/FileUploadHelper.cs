/*
 * Parses text such as "name: a.txt, size: 10" into a dictionary, splitting on commas and then
 * colons; only pieces with exactly one colon are kept, both sides trimmed, later duplicates
 * overwrite earlier ones, and a null input is logged and yields an empty dictionary.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class FileUploadHelper
    {
        public static Dictionary<string, string> GetFileParameters(string fileParameters)
        {
            var parameters = new Dictionary<string, string>();
            try
            {
                var list = fileParameters.Split(',');

                foreach (var item in list)
                {
                    var vals = item.Split(':');
                    if (vals.Length == 2)
                    {
                        parameters[vals[0].Trim()] = vals[1].Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return parameters;
        }
    }
}
