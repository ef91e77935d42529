/*
 * Copies a NameValueCollection into a dictionary, skipping the null key. Keys with several values
 * get the comma-joined string the indexer returns.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	public static class NameValueCollectionExtensions
	{
		public static Dictionary<string, string> ToDictionary(this NameValueCollection nameValueCollection)
		{
			return nameValueCollection.AllKeys.Where(k => k != null).ToDictionary(k => k, k => nameValueCollection[k]);
		}
	}
}
