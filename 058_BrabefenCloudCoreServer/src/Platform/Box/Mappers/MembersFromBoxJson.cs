/*
 * Builds a list of users and groups from a Box group-membership JSON response by reading the
 * nested "user" object of each element of "entries". Its "type" field picks a CloudUser, which
 * gets id, name and login, or a CloudGroup, which gets only id and name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    internal class MembersFromBoxJson : MapperBase2<JsonString, List<IPlatformSecurityPrincipal>>
    {
        public MembersFromBoxJson()
        {
        }

        public override List<IPlatformSecurityPrincipal> MapFrom(JsonString input)
        {
            // Starts empty, so a response without an "entries" array yields an empty list.
            List<IPlatformSecurityPrincipal> pList = new List<IPlatformSecurityPrincipal>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            ArrayList entries = null;
            if (data.ContainsKey(Constants.ENTRIES)) entries = data[Constants.ENTRIES] as ArrayList;
            if (entries != null)
            {
                foreach(var item in entries)
                {
                    // Each element must be an object with a "user" key, or the cast or lookup
                    // throws. A "user" value that isn't an object becomes null, and that entry is
                    // skipped.
                    Dictionary<string, object> userDict = ((Dictionary<string, object>)item)["user"] as Dictionary<string, object>;
                    IPlatformSecurityPrincipal pPrincipal = null;
                    if (userDict != null)
                    {
                        switch (userDict[Constants.TYPE].ToString())
                        {
                            case Constants.TYPE_USER:
                                pPrincipal = new CloudUser();
                                pPrincipal.Id = userDict[Constants.ID].ToString();
                                pPrincipal.Name = userDict[Constants.NAME].ToString();
                                // Box gives a user's address in the "login" field, so the same
                                // value fills both Email and Login.
                                pPrincipal.Email = userDict[Constants.LOGIN].ToString();
                                pPrincipal.Login = userDict[Constants.LOGIN].ToString();
                                break;
                            case Constants.TYPE_GROUP:
                                pPrincipal = new CloudGroup();
                                pPrincipal.Id = userDict[Constants.ID].ToString();
                                pPrincipal.Name = userDict[Constants.NAME].ToString();
                                break;
                        }
                        pList.Add(pPrincipal);
                    }
                }
            }

            return pList;
        }
    }
}
