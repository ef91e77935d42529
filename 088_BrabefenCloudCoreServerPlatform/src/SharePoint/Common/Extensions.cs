/*
 * Extension helpers that turn server-relative SharePoint or OneDrive paths into parent-folder
 * lists, hierarchy strings and absolute URLs, and read tokens from a connection's properties. The
 * path helpers read the site URL from the ClientContext of the ambient OperationScope. For
 * OneDrive, "/Documents" is appended to that URL so paths are measured from the document library
 * rather than the site. The base path is cut off the front of the item path by length alone, so
 * item paths must start with it.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.OneDrive;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
	public static class Extensions
	{
		/// <summary>
		/// Returns the server-relative path of every ancestor folder, nearest to the root first, or
		/// null when there is no scope, no object or no Id. For example, if the context path is
		/// /sites/team and Id is /sites/team/Shared/A/file.txt, the result is /sites/team/Shared
		/// and /sites/team/Shared/A.
		/// </summary>
		public static List<string> GetParentReference(this ILocation obj)
		{
			List<string> parentFolderIds = null;
			if (OperationScope.Current != null && obj != null && !string.IsNullOrEmpty(obj.Id))
			{
				string serverRelativeUrl;
				if (obj.Platform.Equals(PlatformType.OneDrive))
				{
					serverRelativeUrl = new Uri($"{OperationScope.Current.ClientContext.Url.TrimEnd('/')}/Documents").LocalPath;
				}
				else
				{
					serverRelativeUrl = new Uri(OperationScope.Current.ClientContext.Url).LocalPath;
				}
				serverRelativeUrl = RemoveTrailingSlashFromUrl(serverRelativeUrl);
				String[] rootFolder = obj.Id.Substring(serverRelativeUrl.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				// The lambda appends to the captured serverRelativeUrl, so each element extends
				// the one before it. ToList runs it exactly once, and dropping the last segment
				// leaves out the item itself.
				parentFolderIds = rootFolder.Take(rootFolder.Length - 1).Select(x => serverRelativeUrl += "/" + x).ToList();
			}
			return parentFolderIds;

		}

		/// <summary>
		/// Does the same as GetParentReference, but uses the given Id instead of the object's Id
		/// and has no null checks. An OperationScope must therefore be active before it is called.
		/// </summary>
		public static List<string> GetParentReferenceForTrashed(this ILocation obj, string Id)
		{
			string serverRelativeUrl;
			if (obj.Platform.Equals(PlatformType.OneDrive))
			{
				serverRelativeUrl = new Uri($"{OperationScope.Current.ClientContext.Url.TrimEnd('/')}/Documents").LocalPath;
			}
			else
			{
				serverRelativeUrl = new Uri(OperationScope.Current.ClientContext.Url).LocalPath;
			}
			serverRelativeUrl = RemoveTrailingSlashFromUrl(serverRelativeUrl);
			String[] rootFolder = Id.Substring(serverRelativeUrl.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			return rootFolder.Take(rootFolder.Length - 1).Select(x => serverRelativeUrl += "/" + x).ToList();

		}

		/// <summary>
		/// Returns parentId relative to the site or library, with no leading slash. For example,
		/// "sites/team/Shared/A" is first made into "/sites/team/Shared/A" and then becomes
		/// "Shared/A". A null or empty parentId yields an empty string.
		/// </summary>
		internal static string GetItemHierarchy(this ILocation obj, string parentId)
		{
			string hierarchy = string.Empty;
			if (!string.IsNullOrEmpty(parentId))
			{
				if (!parentId.StartsWith("/"))
				{
					parentId = "/" + parentId;
				}
				string serverRelativeUrl;
				if (obj.Platform.Equals(PlatformType.OneDrive))
				{
					serverRelativeUrl = new Uri($"{OperationScope.Current.ClientContext.Url.TrimEnd('/')}/Documents").LocalPath;
				}
				else
				{
					serverRelativeUrl = new Uri(OperationScope.Current.ClientContext.Url).LocalPath;
				}
				serverRelativeUrl = RemoveTrailingSlashFromUrl(serverRelativeUrl);
				hierarchy = RemoveLeadingSlashFromUrl(parentId.Substring(serverRelativeUrl.Length));
			}
			return hierarchy;
		}

		/// <summary>
		/// Removes trailing "/" from the relative url if the URL has any trailing "/"
		/// </summary>
		/// <param name="relativeUrl"></param>
		/// <returns></returns>
		public static string RemoveTrailingSlashFromUrl(this string relativeUrl)
		{
			// TrimEnd removes every trailing slash, so "/a//" becomes "/a". Null and empty input
			// are returned unchanged.
			if (!string.IsNullOrEmpty(relativeUrl) && relativeUrl.EndsWith("/"))
				return relativeUrl.TrimEnd('/');

			return relativeUrl;
		}

		/// <summary>
		/// Removes leading "/" from the relative url if the URL has any leading "/"
		/// </summary>
		/// <param name="relativeUrl"></param>
		/// <returns></returns>
		public static string RemoveLeadingSlashFromUrl(string relativeUrl)
		{
			if (!string.IsNullOrEmpty(relativeUrl) && relativeUrl.StartsWith("/"))
				return relativeUrl.TrimStart('/');

			return relativeUrl;
		}

		public static string GetResourceUrl(this CloudFolder objFolder)
		{
			if (OperationScope.Current != null)
			{
				Uri url = new Uri(OperationScope.Current.ClientContext.Url);
				string relativeUrl = objFolder.Id;
				// A relative Id beginning with "/" replaces the whole path of the context URL, so
				// only the scheme and host are kept from it.
				Uri returnVal = new Uri(url, relativeUrl);
				return returnVal.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Resolves the file's ParentId, not its own Id, against the context URL. It returns an
		/// empty string when there is no scope.
		/// </summary>
		public static string GetResourceUrl(this CloudFile objFile)
		{
			if (OperationScope.Current != null)
			{
				Uri url = new Uri(OperationScope.Current.ClientContext.Url);
				string relativeUrl = objFile.ParentId;
				Uri returnVal = new Uri(url, relativeUrl);
				return returnVal.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the access token stored on the connection for CSOM calls.
		/// </summary>
		/// <param name="pConnection"></param>
		/// <returns></returns>
		public static string GetAccessToken(this ICloudConnection pConnection)
		{
			return pConnection.Properties[PlatformConstants.CSOMToken];
		}

		/// <summary>
		/// Reads the Graph token from the same property bag, under a key separate from the CSOM
		/// token.
		/// </summary>
		public static string GetGraphAccessToken(this ICloudConnection pConnection)
		{
			return pConnection.Properties[PlatformConstants.GraphToken];
		}
	}
}
