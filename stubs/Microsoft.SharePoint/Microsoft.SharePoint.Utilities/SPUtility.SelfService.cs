// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        public const string LAYOUTS_LATESTVERSION = "/_layouts/15/";

        /// <summary>Whether the current request's site collection (else the farm) is at compatibility level 15 or above.</summary>
        public static bool IsCompatibilityLevel15Up
        {
            get { return SPContext.Current != null ? SPContext.Current.Site.CompatibilityLevel >= 15 : SPFarm.Local != null && SPFarm.Local.BuildVersion.Major >= 15; }
        }

        /// <summary>The SharePoint root folder ("hive") of this server: SharePointRoot beside the host process.</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePointRoot");
            return string.IsNullOrEmpty(strSubdir) ? root : Path.Combine(root, strSubdir.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>Replaces a leading ~site or ~sitecollection with the current web's or site collection's server-relative URL.</summary>
        public static string GetServerRelativeUrlFromPrefixedUrl(string url)
        {
            SPContext context = SPContext.Current;
            foreach (var prefix in new[] { "~sitecollection", "~site" })
            {
                if (url != null && url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string root = context == null ? "/" : (prefix == "~site" ? context.Web.ServerRelativeUrl : new Uri(context.Site.Url + "/").AbsolutePath);
                    return root.TrimEnd('/') + url.Substring(prefix.Length);
                }
            }
            return url;
        }

        /// <summary>The members of the web's SharePoint group of that name (this farm has no directory of domain groups), up to the limit.</summary>
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            SPGroup group = web.SiteGroups.FirstOrDefault(g => string.Equals(g.Name, input, StringComparison.OrdinalIgnoreCase));
            var members = group == null ? new SPPrincipalInfo[0]
                : group.Users.Select(u => new SPPrincipalInfo(u.LoginName, u.IsDomainGroup ? SPPrincipalType.SecurityGroup : SPPrincipalType.User, u.Name) { Email = u.Email }).ToArray();
            reachedMaxCount = maxCount >= 0 && members.Length > maxCount;
            return reachedMaxCount ? members.Take(maxCount).ToArray() : members;
        }
    }

    /// <summary>Encoding of HTML and of URL keys and values.</summary>
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string str) { return HttpUtility.HtmlEncode(str); }
        public static string HtmlDecode(string str) { return HttpUtility.HtmlDecode(str); }
        public static string UrlKeyValueEncode(string keyOrValueToEncode) { return HttpUtility.UrlEncode(keyOrValueToEncode); }
        public static string UrlKeyValueDecode(string keyOrValueToDecode) { return HttpUtility.UrlDecode(keyOrValueToDecode); }
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter) { return HttpUtility.UrlPathEncode(urlToEncode); }
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode) { return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    [System.Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, DoNotEndResponse = 0x20, Static = 0x40 }

    public static partial class SPUtility
    {
        /// <summary>The URL to go to: the request's Source parameter where UseSource is set and it is given, else the URL.</summary>
        public static bool DetermineRedirectUrl(string url, SPRedirectFlags flags, System.Web.HttpContext context, string queryString, out string redirectUrl)
        {
            string source = (flags & SPRedirectFlags.UseSource) != 0 && context != null ? context.Request.QueryString["Source"] : null;
            redirectUrl = string.IsNullOrEmpty(source) ? url : source;
            if (!string.IsNullOrEmpty(queryString)) redirectUrl += (redirectUrl.Contains("?") ? "&" : "?") + queryString;
            return true;
        }

        /// <summary>Sends the response a redirect to the URL (302 with its Location).</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, System.Web.HttpContext context)
        {
            string target;
            DetermineRedirectUrl(url, flags, context, null, out target);
            context.Response.Redirect(target, false);
            return true;
        }
    }
}
