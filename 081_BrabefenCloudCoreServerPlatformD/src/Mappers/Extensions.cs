/*
 * Builds the list of ancestor folder paths for a location from its slash-separated Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public static class Extensions
    {

        public static List<String> GetParentReference(this ILocation obj)
        {
            List<String> ret = new List<string>();
            if (obj != null && !String.IsNullOrEmpty(obj.Id))
            {
                // The leading slash is trimmed, and every prefix except the full path is kept.
                // Example: "/a/b/c.txt" yields "a" and then "a/b", with no leading slash. A null
                // location or an empty Id yields an empty list.
                String[] parents = obj.Id.TrimStart('/').Split('/');
                String parent = String.Empty;
                parents
                    .Take(parents.Length - 1)
                    .ToList()
                    .ForEach(x => {
                        parent += x + "/";
                        ret.Add(parent.TrimEnd('/'));
                    });
            }
            return ret;
        }
    }
}
