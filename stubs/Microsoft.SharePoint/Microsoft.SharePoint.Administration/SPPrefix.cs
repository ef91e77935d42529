// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPPrefixType { ExplicitInclusion, WildcardInclusion }

    /// <summary>A managed path of a web application ("sites", "" for the root).</summary>
    public class SPPrefix
    {
        public SPPrefix(string name, SPPrefixType prefixType) { Name = name; PrefixType = prefixType; }
        public string Name { get; private set; }
        public SPPrefixType PrefixType { get; private set; }
    }

    public class SPPrefixCollection : List<SPPrefix>
    {
        public SPPrefix Add(string strPrefix, SPPrefixType type)
        {
            var prefix = new SPPrefix(strPrefix, type);
            Add(prefix);
            return prefix;
        }
    }

    public partial class SPWebApplication
    {
        /// <summary>The web application's managed paths.</summary>
        public SPPrefixCollection Prefixes { get; } = new SPPrefixCollection();

        /// <summary>The web application's URL in the zone.</summary>
        public System.Uri GetResponseUri(SPUrlZone zone)
        {
            SPAlternateUrl url = AlternateUrls.GetResponseUrl(zone);
            return url == null ? null : url.Uri;
        }
    }

    public partial class SPAlternateUrlCollection
    {
        /// <summary>The URL of the zone (the first one when the zone has none).</summary>
        public SPAlternateUrl GetResponseUrl(SPUrlZone urlZone) { return this.FirstOrDefault(u => u.UrlZone == urlZone) ?? this.FirstOrDefault(); }
    }

    public partial class SPFarm
    {
        /// <summary>The farm itself, as every persisted object's farm.</summary>
        public SPFarm Farm { get { return this; } }

        /// <summary>The id of the farm's ULS trace session.</summary>
        public System.Guid TraceSessionGuid { get; } = System.Guid.NewGuid();
    }
}
