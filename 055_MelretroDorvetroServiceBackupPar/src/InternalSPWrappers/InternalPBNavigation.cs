/*
 * Builds a serializable snapshot of a site's navigation: the shared flag, the home node, and the
 * quick launch and top bar node lists. It can be built from an upgrade object of the older format
 * or from a live SPNavigation. Each node is wrapped in InternalPBNavigationNode, whose
 * constructors capture the whole subtree below it. A missing source collection becomes an empty
 * collection, so QuickLaunch and TopNavigationBar are never null after construction, while Home
 * may be null.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBNavigation : InternalPBSerializedObject
    {
        public bool UseShared { get; private set; }
        /// <summary>
        /// Null when the source has no home node; unlike the two collections, no empty placeholder
        /// is put in its place.
        /// </summary>
        public InternalPBNavigationNode Home { get; private set; }

        /// <summary>
        /// Never null after either constructor; a missing source list yields a collection created
        /// with capacity 0.
        /// </summary>
        public InternalPBNavigationNodeCollection QuickLaunch { get; private set; }
        public InternalPBNavigationNodeCollection TopNavigationBar { get; private set; }

        /// <summary>Constructor for upgrading 1.2 and 1.5 format to 2.0</summary>
        internal InternalPBNavigation(UpgradeObjects.Internal.UpgradeInternalPBNavigation navigation)
            : base(navigation.Id)
        {
            // The base received the Id stored in the upgrade object, so the upgraded snapshot
            // keeps that Id instead of getting a fresh Guid as the live constructor does.
            this.UseShared = navigation.UseShared;
            this.Home = navigation.Home != null ? new InternalPBNavigationNode(navigation.Home) : null;

            // Capacity is the source count, or 0 when the upgrade object has no quick launch; for
            // example, 5 stored nodes give capacity 5 followed by 5 Add calls.
            this.QuickLaunch = new InternalPBNavigationNodeCollection(navigation.QuickLaunch != null ? navigation.QuickLaunch.Count : 0);
            if (navigation.QuickLaunch != null)
            {
                // Each upgrade node is converted by the node's upgrade constructor, which recurses
                // into its children, so nested entries are kept.
                foreach (UpgradeObjects.Internal.UpgradeInternalPBNavigationNode node in navigation.QuickLaunch)
                {
                    this.QuickLaunch.Add(new InternalPBNavigationNode(node));
                }
            }

            // Same null handling as the quick launch: an absent list becomes an empty collection.
            this.TopNavigationBar = new InternalPBNavigationNodeCollection(navigation.TopNavigationBar != null ? navigation.TopNavigationBar.Count : 0);
            if (navigation.TopNavigationBar != null)
            {
                foreach (UpgradeObjects.Internal.UpgradeInternalPBNavigationNode node in navigation.TopNavigationBar)
                {
                    this.TopNavigationBar.Add(new InternalPBNavigationNode(node));
                }
            }
        }

        /// <summary>
        /// Snapshot of live navigation; the base gets a new Guid on every call, so two snapshots of
        /// the same navigation carry different Ids.
        /// </summary>
        internal InternalPBNavigation(SPNavigation navigation)
            : base(Guid.NewGuid())
        {
            this.UseShared = navigation.UseShared;

            if (navigation.Home != null)
            {
                this.Home = new InternalPBNavigationNode(navigation.Home);
            }
            else
            {
                this.Home = null;
            }

            // A null quick launch is mapped to an empty collection so the property is never null.
            if (navigation.QuickLaunch != null)
            {
                var quickLaunch = navigation.QuickLaunch;

                this.QuickLaunch = new InternalPBNavigationNodeCollection(quickLaunch.Count);

                // Nodes are added in the order the SharePoint collection enumerates them, and each
                // one captures its own children.
                foreach (SPNavigationNode quickLaunchNode in quickLaunch)
                {
                    this.QuickLaunch.Add(new InternalPBNavigationNode(quickLaunchNode));
                }
            }
            else
            {
                this.QuickLaunch = new InternalPBNavigationNodeCollection(0);
            }

            if (navigation.TopNavigationBar != null)
            {
                var topNavigationBar = navigation.TopNavigationBar;

                this.TopNavigationBar = new InternalPBNavigationNodeCollection(topNavigationBar.Count);

                foreach (SPNavigationNode topNavigationBarNode in topNavigationBar)
                {
                    this.TopNavigationBar.Add(new InternalPBNavigationNode(topNavigationBarNode));
                }
            }
            else
            {
                this.TopNavigationBar = new InternalPBNavigationNodeCollection(0);
            }
        }
    }
}
