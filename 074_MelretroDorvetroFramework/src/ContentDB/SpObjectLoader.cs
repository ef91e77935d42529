using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters.UnattachedDb;
using Brabefen.Utilities;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;

namespace Melretro.Dorvetro.Framework.ContentDB
{
    /// <summary>What the restore needs to know of a site collection in a mounted content database.</summary>
    public class SiteCollectionInformation
    {
        public string Url { get; set; }
        public string OwnerAlias { get; set; }
        public string SecondaryOwnerAlias { get; set; }
        public int Language { get; set; }
        public SpContentTree SourceTreeNode { get; set; }
    }

    /// <summary>
    /// Loads SharePoint objects from a mounted (unattached) content database as framework nodes, through the
    /// database adapter, and creates host-named site collections on the farm through the host's PowerShell.
    /// </summary>
    public sealed class SpObjectLoader
    {
        private static readonly SpObjectLoader instance = new SpObjectLoader();

        private SpObjectLoader()
        {
        }

        public static SpObjectLoader Instance
        {
            get { return instance; }
        }

        /// <summary>Runs a PowerShell script in the host and returns its output (set by the CDB provider).</summary>
        public Func<string, string> ExcutePowerShellCommand { get; set; }

        /// <summary>Tells what the farm allows for a host-named site collection URL (set by the CDB provider).</summary>
        public Func<string, HostNamedSSLCapabilities> CheckSSLCapabilities { get; set; }

        /// <summary>The site collection or site of the mounted database that holds a content node.</summary>
        public SPWeb GetWebNode(SpContentNode node, SpContentMetadata metadata)
        {
            var credentials = string.IsNullOrEmpty(metadata.UserName)
                ? new Credentials()
                : new Credentials(metadata.UserName, (metadata.Password ?? "").ToSecureString(), false);
            string webUrl = node.IsSiteCollection || node.IsWeb ? node.Id : node.ParentWebUrl;
            Uri absolute;
            string serverRelative = Uri.TryCreate(webUrl, UriKind.Absolute, out absolute) ? absolute.AbsolutePath : (webUrl ?? "/");
            var adapter = new UnattachedDbAdapter(metadata.ServerName, metadata.Database, serverRelative, credentials);
            return node.IsSiteCollection ? new SPSite(adapter) : new SPWeb(adapter);
        }

        /// <summary>The framework node for a content node of the mounted database.</summary>
        public Node GetFrameworkNode(SpContentNode node, SpContentMetadata metadata)
        {
            if (node == null || metadata == null)
                throw new ArgumentNullException(node == null ? "node" : "metadata");
            SPWeb web = GetWebNode(node, metadata);
            web.Adapter.CheckConnection();
            if (node.IsSiteCollection || node.IsWeb || string.IsNullOrEmpty(node.Path))
                return web;
            Node found = web.GetNodeByPath(node.Path);
            if (found == null)
                throw new PBException(string.Format("'{0}' was not found in the content database {1}.", node.Path, metadata.Database));
            return found;
        }

        /// <summary>The site collection administrators' logins of the site a connection XML points to.</summary>
        public IList<string> GetOwnersList(string connectionXml)
        {
            var owners = new List<string>();
            if (string.IsNullOrEmpty(connectionXml))
                return owners;
            var doc = new XmlDocument();
            doc.LoadXml(connectionXml);
            var node = ExplorerNode.CreateNode(doc.DocumentElement) as SPConnection;
            if (node == null)
                return owners;
            var users = new XmlDocument();
            users.LoadXml(node.Adapter.Reader.GetSiteUsers());
            foreach (XmlElement user in users.SelectNodes("//User"))
            {
                if (user.GetAttribute("IsSiteAdmin") == "True")
                    owners.Add(user.GetAttribute("LoginName"));
            }
            return owners;
        }

        /// <summary>Reads a site collection's owners and language from the mounted database.</summary>
        public SiteCollectionInformation RetrieveSiteCollectionInformation(SpContentNode root, SpContentMetadata metadata)
        {
            var site = (SPSite)GetWebNode(root, metadata);
            IList<string> owners = GetOwnersList(site.XML);
            return new SiteCollectionInformation
            {
                Url = string.IsNullOrEmpty(root.HostNamedSiteUrl) ? root.Id : root.HostNamedSiteUrl,
                OwnerAlias = owners.FirstOrDefault(),
                SecondaryOwnerAlias = owners.Skip(1).FirstOrDefault(),
                Language = site.Language,
                SourceTreeNode = new SpContentTree(root, 0, metadata.Id)
            };
        }

        /// <summary>Creates an empty host-named site collection on the farm (New-SPSite) and returns its node.</summary>
        public SpContentNode CreateHostNamedSiteCollection(SiteCollectionInformation information, bool hasSslEnabled)
        {
            if (ExcutePowerShellCommand == null)
                throw new PBException("No PowerShell host is available to create the host-named site collection.");
            if (hasSslEnabled && CheckSSLCapabilities != null && CheckSSLCapabilities(information.Url) == HostNamedSSLCapabilities.None)
                throw new PBException(string.Format("The farm cannot host the SSL site collection {0}.", information.Url));
            var script = string.Format("New-SPSite -Url {0} -OwnerAlias {1} -HostHeaderWebApplication (Get-SPWebApplication | Select-Object -First 1){2}",
                Quote(information.Url), Quote(information.OwnerAlias),
                information.Language > 0 ? " -Language " + information.Language : "");
            ExcutePowerShellCommand(script);
            return new SpContentNode(information.Url, information.Url, false, SpContentType.SiteCollection) { ParentWebUrl = information.Url };
        }

        private static string Quote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
