using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using UpgradeObjects.Internal;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
    internal sealed class InternalPBSite : InternalPBSerializedObject
    {
        readonly InternalPBFeatureList features;
        readonly bool hostHeaderIsSiteName;
        readonly uint locale;
        readonly InternalPBUser owner;
        readonly string portalName;
        readonly string portalUrl;
        readonly InternalPBQuota quota;
        readonly Guid rootWeb;
        readonly InternalPBUser secondaryContact;
        readonly bool syndicationEnabled;
        readonly InternalPBUser systemAccount;
        readonly SPUrlZone zone;
		readonly string webTemplate;
        readonly short configuration;
		readonly Guid webApplication;
		readonly string title;
		readonly string description;

        internal string Url
        {
            get { return Name; }
        }
        
		internal Guid RootWeb
        {
            get { return rootWeb; }
        }

		readonly List<Guid> allWebs = new List<Guid>();
        internal List<Guid> AllWebs
        {
            get { return allWebs; }
        }

        internal string PortalName
        {
            get { return portalName; }
        }
        internal string PortalUrl
        {
            get { return portalUrl; }
        }

        internal bool SyndicationEnabled
        {
            get { return syndicationEnabled; }
        }

        internal InternalPBFeatureList Features
        {
            get { return features; }
        }
        
        internal InternalPBUser Owner
        {
            get { return owner; }
        }

        internal InternalPBQuota Quota
        {
            get { return quota; }
        }

        internal InternalPBUser SecondaryContact
        {
            get { return secondaryContact; }
        }

        internal InternalPBUser SystemAccount
        {
            get { return systemAccount; }
        }

        internal SPUrlZone Zone
        {
            get { return zone; }
        }

		internal Guid WebApplication
        {
			get{ return webApplication;}
        }

        internal uint Locale
        {
            get{return locale;}
        }

        internal bool HostHeaderIsSiteName
        {
            get{return hostHeaderIsSiteName;}
        }

        internal string WebTemplate
        {
            get{return webTemplate;}
        }

        internal short Configuration
        {
            get {return configuration;}
        }

        internal string WebTemplateName
        {
            get {return webTemplate+"#"+configuration;}
        }

        internal string Title
        {
            get { return title;}
        }

        internal string Description
        {
            get { return description; }
        }

        ///<summary> 
        ///	Constructor for upgrading 1.2 and 1.5 format to 2.0 
        ///</summary>
        internal InternalPBSite(UpgradeInternalPBSite site): base(site.Id, site.Url)
        {
            this.rootWeb = site.RootWeb;
            this.webTemplate = site.WebTemplate;
            this.configuration = site.Configuration;
            this.locale = site.Locale;
			this.title = site.Title;
            this.description = site.Description;
            this.owner = new InternalPBUser(site.Owner);
            if(site.SecondaryContact!=null)
                this.secondaryContact = new InternalPBUser(site.SecondaryContact);

            this.features = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFeatureList(site.Features.Count);
            foreach (UpgradeInternalPBFeature feature in site.Features)
            {
                this.features.Add(new InternalPBFeature(feature.Id, feature.Name));
            }
            this.hostHeaderIsSiteName = site.HostHeaderIsSiteName;
            this.portalName = site.PortalName;
            this.portalUrl = site.PortalUrl;
            this.quota = new InternalPBQuota(site.Quota);
            this.systemAccount = new InternalPBUser(site.SystemAccount);
            this.syndicationEnabled = site.SyndicationEnabled;
            this.zone = (SPUrlZone)(site.Zone);
            this.webApplication = site.WebApplication;
        }

        internal InternalPBSite(SPSite site): base(site.ID, site.Url)
        {
			Logger.Instance.Debug(String.Format("Backup: Site collection {0}", Name));
            // Dispose needed to clean unmanaged resources
            using (var rootWeb = site.RootWeb)
            {
                this.rootWeb = rootWeb.ID;
                this.webTemplate = rootWeb.WebTemplate;
                this.configuration = rootWeb.Configuration;
                this.locale = (uint)rootWeb.Locale.LCID;
                this.title = rootWeb.Title;
                this.description = rootWeb.Description;
                
                this.owner = new InternalPBUser(site.Owner);
                if(site.SecondaryContact!=null)
                    this.secondaryContact = new InternalPBUser(site.SecondaryContact);
                
                SPFeatureCollection features = site.Features;
                this.features = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFeatureList(features.Count);
                
                foreach (SPFeature feature in features)
                {
                    if(feature.Definition != null)
                        this.features.Add(new InternalPBFeature(feature.DefinitionId, feature.Definition.Name));
                    else
                        this.features.Add(new InternalPBFeature(feature.DefinitionId, null));
                }
                this.hostHeaderIsSiteName = site.HostHeaderIsSiteName;
                this.portalName = site.PortalName;
                this.portalUrl = site.PortalUrl;
                this.quota = new InternalPBQuota(site.Quota);
                this.systemAccount = new InternalPBUser(site.SystemAccount);
                this.syndicationEnabled = site.SyndicationEnabled;
                this.zone = site.Zone;               
                this.webApplication = site.WebApplication.Id;
            }
        }
    }
}
