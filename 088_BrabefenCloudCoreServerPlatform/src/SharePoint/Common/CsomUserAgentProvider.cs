/*
 * Lazily builds and caches a user-agent string made of a fixed prefix plus the version of the
 * assembly that holds this class.
 */
using System.Reflection;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    internal class CsomUserAgentProvider
    {
        private string _userAgent;

        internal CsomUserAgentProvider()
        {
            this._userAgent = string.Empty;
        }

        internal string GetUserAgent()
        {
            // The constructor leaves this empty, so only the first call formats the string.
            if (string.IsNullOrWhiteSpace(_userAgent))
            {
                Assembly brabefenAssembly = Assembly.GetAssembly(typeof(CsomUserAgentProvider));
                this._userAgent = string.Format("ISV|Brabefen|MCS/{0}", brabefenAssembly.GetName().Version);
            }
            return this._userAgent;
        }
    }
}
