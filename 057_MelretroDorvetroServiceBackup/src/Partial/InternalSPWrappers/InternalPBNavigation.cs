/*
 * Captures a site's navigation settings for backup: the shared-navigation flag, the home node, and
 * the quick launch and top bar node lists. Each source node becomes an InternalPBNavigationNode,
 * and that constructor walks the node's children, so the whole tree is copied. Two constructors do
 * the same walk, one over upgrade-format objects and one over a live SPNavigation. After either
 * runs, QuickLaunch and TopNavigationBar are never null, but Home may be.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Microsoft.SharePoint.Navigation;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Marked serializable so the snapshot can be written into the backup together with its node
    /// trees.
    /// </summary>
    [Serializable]
    public sealed class InternalPBNavigation : InternalPBSerializedObject
    {
        /// <summary>
        ///     Indica que la navegación utiliza la navegación compartida
        /// </summary>
        public bool UseShared { get; private set; }

        /// <summary>
        ///     Nodo Inicio
        /// </summary>
        public InternalPBNavigationNode Home { get; private set; }

        /// <summary>
        ///     Nodos de Inicio Rápido
        /// </summary>
        public InternalPBNavigationNodeCollection QuickLaunch { get; private set; }

        /// <summary>
        ///     Nodos de la parte superior
        /// </summary>
        public InternalPBNavigationNodeCollection TopNavigationBar { get; private set; }

        /// <summary>
        ///     Construye un InternalPBNavigation a partir un <see cref="UpgradeInternalPBNavigation" />
        /// </summary>
        /// <param name="navigation">La navegación</param>
        internal InternalPBNavigation(UpgradeInternalPBNavigation navigation)
            : base(navigation.Id)
        {
            UseShared = navigation.UseShared;
            // A missing home node stays null rather than becoming an empty node, so readers must
            // check Home before using it.
            if (navigation.Home != null)
                Home = new InternalPBNavigationNode(navigation.Home);
            else Home = null;

            if (navigation.QuickLaunch != null)
            {
                // The collection is sized to the source count up front, and nodes are added in the
                // order the source enumerates them.
                QuickLaunch = new InternalPBNavigationNodeCollection(navigation.QuickLaunch.Count);
                foreach (UpgradeInternalPBNavigationNode node in navigation.QuickLaunch)
                    QuickLaunch.Add(new InternalPBNavigationNode(node));
            }
            else
            {
                // A null source list becomes an empty collection, so readers can loop over
                // QuickLaunch without a null check; TopNavigationBar below gets the same
                // treatment.
                QuickLaunch = new InternalPBNavigationNodeCollection(0);
            }

            if (navigation.TopNavigationBar != null)
            {
                TopNavigationBar = new InternalPBNavigationNodeCollection(navigation.TopNavigationBar.Count);
                foreach (UpgradeInternalPBNavigationNode node in navigation.TopNavigationBar)
                    TopNavigationBar.Add(new InternalPBNavigationNode(node));
            }
            else
            {
                TopNavigationBar = new InternalPBNavigationNodeCollection(0);
            }
        }

        /// <summary>
        ///     Construye un InternalPBNavigation a partir un <see cref="SPNavigation" />
        /// </summary>
        /// <param name="navigation">La navegación</param>
        internal InternalPBNavigation(SPNavigation navigation)
            : base(Guid.NewGuid())
        {
            // The upgrade path keeps navigation.Id, but this path gives the snapshot a new Guid on
            // every call, so repeated backups of the same navigation never share an id.
            UseShared = navigation.UseShared;
            if (navigation.Home != null)
                Home = new InternalPBNavigationNode(navigation.Home);
            else Home = null;

            if (navigation.QuickLaunch != null)
            {
                QuickLaunch = new InternalPBNavigationNodeCollection(navigation.QuickLaunch.Count);
                foreach (SPNavigationNode node in navigation.QuickLaunch)
                    QuickLaunch.Add(new InternalPBNavigationNode(node));
            }
            else
            {
                QuickLaunch = new InternalPBNavigationNodeCollection(0);
            }

            if (navigation.TopNavigationBar != null)
            {
                TopNavigationBar = new InternalPBNavigationNodeCollection(navigation.TopNavigationBar.Count);
                foreach (SPNavigationNode node in navigation.TopNavigationBar)
                    TopNavigationBar.Add(new InternalPBNavigationNode(node));
            }
            else
            {
                TopNavigationBar = new InternalPBNavigationNodeCollection(0);
            }
        }
    }
}
