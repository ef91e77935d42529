/*
 * Parses a list-style JSON response into a flat list of locations. A directory users listing
 * becomes one mailbox per user through MailboxFromGoogleUser. A response holding labels becomes
 * one folder per label through FolderFromGmailLabel.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class ILocationsFromGoogleApiJson : MapperBase<JsonString,  List<ILocation>>, IFromJson<List<ILocation>>
    {
        #region Members 
        private IMapper<Dictionary<string, object>, CloudMailbox> _mailboxMapper;
        private IMapper<Dictionary<string, object>, CloudEWSFolder> _folderMapper;
        #endregion
        #region Constructors 
        public ILocationsFromGoogleApiJson(ICoreServiceFactory factory)
            : base(factory)
        {
            _mailboxMapper = new MailboxFromGoogleUser(factory);
            _folderMapper = new FolderFromGmailLabel(factory);
        }
        #endregion 
        #region Methods 

        public override List<ILocation> MapFrom(JsonString input)
        {
            List<ILocation> objects = new List<ILocation>();
            var serializer = new JavaScriptSerializer();
            var dictionary = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            // The users kind is checked first, so a users listing is never scanned for labels. A
            // listing without a users key, or any unrecognised response, returns an empty list.
            if (dictionary.ContainsKey("kind") && dictionary["kind"].ToString().Equals("admin#directory#users")) {
                if (dictionary.ContainsKey("users"))
                {
                    // Each element must be a dictionary, because the foreach cast throws on
                    // anything else. Output order follows the response order.
                    foreach (Dictionary<string, object> user in dictionary["users"] as ArrayList)
                    {
                        objects.Add((ILocation)_mailboxMapper.MapFrom(user));
                    }
                }
            }
            else if(dictionary.ContainsKey("labels")) {
                foreach (Dictionary<string, object> label in dictionary["labels"] as ArrayList)
                {
                    objects.Add((ILocation)_folderMapper.MapFrom(label));
                }
            }
            // The list is never null, so callers can iterate it without checking.
            return objects;
        }
        #endregion
    }
}
