/*
 * Deserializes a Graph API collection response and maps each element of its "value" array to an
 * ILocation, choosing the element mapper from the @odata.context string. User lists are filtered
 * by HasValidEmail and then mapped by UserFromGraphUser, while mail folder, child folder and
 * message lists go to the folder or message mapper. Any other context is treated as an attachment
 * list. Each branch builds a new list, which is empty when there is no context or no "value" key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Platform.ExchangeOnline.Mappers
{
	public class ILocationsFromGraphApiJson : IMapper<JsonString, List<ILocation>>,
		IFromJson<List<ILocation>>
	{
		private IMapper<Dictionary<string, object>, CloudFile> _messageMapper;
		private IMapper<Dictionary<string, object>, CloudFile> _attachmentMapper;
		private IMapper<Dictionary<string, object>, CloudUser> _mailboxToUserMapper;
		private IMapper<Dictionary<string, object>, CloudFolder> _folderToFolderMapper;

		/// <summary>
		/// Patterns match the end of the context. Matching examples are "metadata#users(id,mail)",
		/// "…users('x')/mailFolders('y')/messages(id,attachments(size))", "…users('x')/messages",
		/// "…users('x')/mailFolders(id,displayName)" and
		/// "…users('x')/mailFolders('y')/childFolders(id,displayName)".
		/// </summary>
		private static readonly string RegexUsers = "metadata#users\\((([a-zA-Z]+)\\,)+([a-zA-Z]+)\\)$";
		private static readonly string RegexMessages = "metadata#users\\('(.)+'\\)\\/mailFolders\\('(.)+'\\)\\/messages\\((([a-zA-Z]+)\\,)+([a-zA-Z]+)(\\([a-zA-Z]+\\))\\)$";
		private static readonly string RegexSearchMessages = "metadata#users\\('(.)+'\\)\\/messages$";
		private static readonly string RegexMailFolders = "metadata#users\\('(.)+'\\)\\/mailFolders\\((([a-zA-Z]+)\\,)+([a-zA-Z]+)\\)$";
		private static readonly string RegexChildFolders = "metadata#users\\('(.)+'\\)\\/mailFolders\\('(.)+'\\)\\/childFolders\\((([a-zA-Z]+)\\,)+([a-zA-Z]+)\\)$";
		private static readonly string RegexAttachments = "metadata#users\\('(.)+'\\)\\/mailFolders\\('(.)+'\\)\\/messages\\('(.)+'\\)\\/attachments\\((([a-zA-Z]+)\\,)+([a-zA-Z]+))$";

		public ILocationsFromGraphApiJson()
		{
			_mailboxToUserMapper = new UserFromGraphUser();
			_messageMapper = new MessageFileFromGraphMessage();
			_attachmentMapper = new AttachmentFileFromGraphAttachment();
			_folderToFolderMapper = new CloudFolderFromGraphFolder();
		}

		/// <summary>
		/// Map the multiple Graph API responses to Location objects
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public List<ILocation> MapFrom(JsonString input)
		{
			List<ILocation> result = new List<ILocation>();

			Dictionary<string, object> data = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }
													.Deserialize<Dictionary<string, object>>(input.ToString());
			if (data.ContainsKey("@odata.context"))
			{
				string dataContext = data["@odata.context"].ToString();
				if (Regex.IsMatch(dataContext, RegexUsers))
				{
					result = MapUsers(data);
				}
				else
				{
					result = MapMailboxItems(data, dataContext);
				}
			}
			return result;
		}

		private List<ILocation> MapMailboxItems(Dictionary<string, object> data, string dataContext)
		{
			List<ILocation> result = new List<ILocation>();
			// A context that matches none of the four patterns below, including one no pattern
			// anticipates, falls through to attachment mapping.
			if (Regex.IsMatch(dataContext, RegexMailFolders))
			{
				result = MapMailFolders(data);
			}
			else if (Regex.IsMatch(dataContext, RegexChildFolders))
			{
				result = MapSubFolders(data);
			}
			else if (Regex.IsMatch(dataContext, RegexMessages) || Regex.IsMatch(dataContext, RegexSearchMessages))
			{
				result = MapMessages(data);
			}
			else // fails all the regex above mapping to attachments as last resort.
			{
				result = MapAttachments(data);
			}

			return result;
		}

		private List<ILocation> MapMessages(Dictionary<string, object> data)
		{
			List<ILocation> result = new List<ILocation>();
			if (data.ContainsKey("value"))
			{
				// Each element is cast to Dictionary<string, object>, so an element that is not a
				// JSON object throws InvalidCastException. A null "value" array throws
				// NullReferenceException in the foreach.
				foreach (Dictionary<string, object> item in (ArrayList)data["value"])
				{
					result.Add(_messageMapper.MapFrom(item));
				}
			}
			return result;
		}

		private List<ILocation> MapAttachments(Dictionary<string, object> data)
		{
			List<ILocation> result = new List<ILocation>();
			if (data.ContainsKey("value"))
			{
				foreach (Dictionary<string, object> item in (ArrayList)data["value"])
				{
					CloudFile attachment = _attachmentMapper.MapFrom(item);
					result.Add(attachment);
				}
			}
			return result;
		}

		private List<ILocation> MapMailFolders(Dictionary<string, object> data)
		{
			List<ILocation> result = new List<ILocation>();
			if (data.ContainsKey("value"))
			{
				foreach (Dictionary<string, object> item in (ArrayList)data["value"])
				{
					CloudFolder folder = _folderToFolderMapper.MapFrom(item);
					// Top-level folders are relabelled MailFolder, overriding the Folder type the
					// mapper sets, while MapSubFolders leaves child folders as Folder.
					folder.ResourceType = Core.Interfaces.PlatformResourceType.MailFolder;
					result.Add(folder);
				}
			}
			return result;
		}

		private List<ILocation> MapSubFolders(Dictionary<string, object> data)
		{
			List<ILocation> result = new List<ILocation>();
			if (data.ContainsKey("value"))
			{
				foreach (Dictionary<string, object> item in (ArrayList)data["value"])
				{
					CloudFolder folder = _folderToFolderMapper.MapFrom(item);
					result.Add(folder);
				}
			}
			return result;
		}

		private List<ILocation> MapUsers(Dictionary<string, object> data)
		{
			List<ILocation> result = new List<ILocation>();
			if (data.ContainsKey("value"))
			{
				foreach (Dictionary<string, object> user in (ArrayList)data["value"])
				{
                    // Users that fail HasValidEmail are dropped, so the result can be shorter than
                    // the "value" array.
                    if(HasValidEmail(user)) result.Add(_mailboxToUserMapper.MapFrom(user));
				}
			}
			return result;
		}

        private bool HasValidEmail(Dictionary<string, object> user)
        {
            // The UPN is lowered before the #ext# test, so the marker matches in any case; a
            // missing UPN becomes empty and does not reject the user.
            var upn = user.ContainsKey("userPrincipalName") ? Convert.ToString(user["userPrincipalName"]) : String.Empty;

            // external users (UPN containing #EXT#) are skipped.

            if (!String.IsNullOrEmpty(upn) && upn.ToLower().Contains("#ext#")) return false;
            // Otherwise the user is kept only with a non-empty mail value: mail "a@b" passes,
            // while a missing, null or "" mail fails.
            return user.ContainsKey("mail") && !String.IsNullOrEmpty(Convert.ToString(user["mail"]));
        }

        public List<ILocation> MapFrom(JsonString input, Func<List<ILocation>> creator)
        {
            throw new NotSupportedException();
        }
    }
}
