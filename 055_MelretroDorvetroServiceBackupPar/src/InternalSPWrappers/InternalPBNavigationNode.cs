/*
 * Captures one navigation node and its whole subtree as a serializable object, either from an
 * older-format upgrade node or from a live SPNavigationNode. Both constructors recurse through
 * Children, creating a collection sized to each level's child count. The live path also derives a
 * web-relative URL and reads visibility inside a guard.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBNavigationNode : InternalPBSerializedObject
    {

        public int NodeId { get; private set; }
        public string Title { get; private set; }
        public string Url { get; private set; }
        /// <summary>
        /// Stays null unless a non-empty value is supplied or can be derived from the web's
        /// server-relative URL.
        /// </summary>
        public string RelativeUrl { get; private set; }
        public bool IsExternal { get; private set; }
        /// <summary>
        /// Nullable because the live read may throw, leaving the value null.
        /// </summary>
        public bool? IsVisible { get; private set; }

        public InternalPBNavigationNodeCollection Children { get; private set; }

        /// <summary>Constructor for upgrading 1.2 and 1.5 format to 2.0</summary>
        internal InternalPBNavigationNode(UpgradeObjects.Internal.UpgradeInternalPBNavigationNode node)
            : base(node.Id)
        {
            this.NodeId = node.NodeId;
            this.Title = node.Title;
            this.Url = node.Url;
            this.IsExternal = node.IsExternal;
            // An empty relative URL from the older format is not copied, so it stays null.
            if (!string.IsNullOrEmpty(node.RelativeUrl))
            {
                this.RelativeUrl = node.RelativeUrl;
            }
            this.IsVisible = node.IsVisible;

            this.Children = new InternalPBNavigationNodeCollection(node.Children.Count);
            // Converts children depth-first in their stored order.
            foreach (UpgradeObjects.Internal.UpgradeInternalPBNavigationNode child in node.Children)
            {
                this.Children.Add(new InternalPBNavigationNode(child));
            }
        }

        internal InternalPBNavigationNode(SPNavigationNode node)
            : base(Guid.NewGuid())
        {
            // The integer id assigned by SharePoint is kept separately from the new Guid given to
            // the base.
            this.NodeId = node.Id;
            this.Title = node.Title;
            this.Url = node.Url;
            this.IsExternal = node.IsExternal;

            // External nodes get no RelativeUrl; for example, a web at "/sites/a" and a node URL
            // of "/sites/a/Lists/X" give "/Lists/X".
            if (!this.IsExternal && (node.Url.StartsWith(node.Navigation.Web.ServerRelativeUrl)))
            {
                this.RelativeUrl = node.Url.Substring(node.Navigation.Web.ServerRelativeUrl.Length);
            }

            try
            {
                // If this read throws, IsVisible keeps its default null.
                this.IsVisible = node.IsVisible;
            }
            catch { } // We do not want to fail if the property is not available in the version of SharePoint we are on


            // The children are read once into a local, and each child is wrapped recursively.
            var children = node.Children;
            this.Children = new InternalPBNavigationNodeCollection(children.Count);

            foreach (SPNavigationNode childrenNode in children)
            {
                this.Children.Add(new InternalPBNavigationNode(childrenNode));
            }
        }
    }
}
