/*
 * Builds a Box security descriptor from a collaborations JSON response. Each element of "entries"
 * names a principal under "accessible_by" and its role under "role". The principal becomes a
 * CloudUser or CloudGroup marked with the Box platform, receives one PlatformRole named after the
 * role, and is added to the descriptor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    internal class PrincipalsFromBoxJson : MapperBase2<JsonString, PlatformSecurityDescriptor>
    {
        public PrincipalsFromBoxJson()
        {
        }

        public override PlatformSecurityDescriptor MapFrom(JsonString input)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            ArrayList entries = null;
            // The descriptor is created and marked Box before parsing, so a response without
            // entries still returns an empty descriptor rather than null.
            PlatformSecurityDescriptor secDescriptor = new PlatformSecurityDescriptor();
            secDescriptor.Platform = PlatformType.Box;
            if (data.ContainsKey(Constants.ENTRIES)) entries = data[Constants.ENTRIES] as ArrayList;
            if (entries != null)
            {
                foreach (Dictionary<string, object> aRoleInfo in entries)
                {
                    Dictionary<string, object> aPrincipal = aRoleInfo[Constants.ACCESSIBLE_BY] as Dictionary<string, object>;
                    PlatformSecurityPrincipal platPrincipal = null;
                    if(aPrincipal != null)
                    {
                        switch (aPrincipal[Constants.TYPE].ToString())
                        {
                            case Constants.TYPE_USER:
                                platPrincipal = new CloudUser() { Platform = PlatformType.Box };
                                platPrincipal.Id = aPrincipal[Constants.ID].ToString();
                                platPrincipal.Name = aPrincipal[Constants.NAME].ToString();
                                platPrincipal.Email = aPrincipal[Constants.LOGIN].ToString();
                                platPrincipal.Login = aPrincipal[Constants.LOGIN].ToString();
                                break;
                            case Constants.TYPE_GROUP:
                                platPrincipal = new CloudGroup() { Platform = PlatformType.Box };
                                platPrincipal.Id = aPrincipal[Constants.ID].ToString();
                                platPrincipal.Name = aPrincipal[Constants.NAME].ToString();
                                break;
                        }

                        // Principals whose type is neither user nor group stay null and are
                        // dropped here, as are entries whose "accessible_by" isn't an object.
                        if (platPrincipal != null)
                        {
                            // Example: an entry with "role" set to "editor" and an "accessible_by"
                            // of type "user" with id "5" yields a CloudUser with Id "5" holding
                            // one role named "editor".
                            platPrincipal.AddRole(new PlatformRole() { Name = aRoleInfo[Constants.ROLE].ToString() });
                            secDescriptor.AddSecurityPrincipal(platPrincipal);
                        }
                    }
                }
            }

            return secDescriptor;
        }
    }
}
