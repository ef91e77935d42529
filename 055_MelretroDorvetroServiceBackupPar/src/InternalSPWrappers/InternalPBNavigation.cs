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
        public InternalPBNavigationNode Home { get; private set; }

        public InternalPBNavigationNodeCollection QuickLaunch { get; private set; }
        public InternalPBNavigationNodeCollection TopNavigationBar { get; private set; }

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

            if (navigation.QuickLaunch != null)
            {
                var quickLaunch = navigation.QuickLaunch;

                this.QuickLaunch = new InternalPBNavigationNodeCollection(quickLaunch.Count);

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
