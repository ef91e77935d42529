/*
 * Turns a Box JSON response into a list of CloudGroup objects, one for each element of its
 * "entries" array, taking only the id and name of each. JavaScriptSerializer parses the text and
 * yields JSON objects as Dictionary<string, object> and arrays as ArrayList, which is why those
 * casts are used.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    internal class GroupsFromBoxJson : MapperBase2<JsonString, List<CloudGroup>>
    {
        public GroupsFromBoxJson()
        {
        }

        public override List<CloudGroup> MapFrom(JsonString input)
        {
            // Stays null when there is no "entries" array or the value isn't an array, so callers
            // get null rather than an empty list in that case.
            List<CloudGroup> groupList = null;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            ArrayList entries = null;
            if (data.ContainsKey(Constants.ENTRIES)) entries = data[Constants.ENTRIES] as ArrayList;
            if (entries != null)
            {
                groupList = new List<CloudGroup>();

                foreach (Dictionary<string, object> aItem in entries)
                {
                    CloudGroup cGroup = new CloudGroup();
                    cGroup.Id = aItem[Constants.ID].ToString();
                    cGroup.Name = aItem[Constants.NAME].ToString();
                    groupList.Add(cGroup);
                }
            }
            return groupList;
        }
    }
}
