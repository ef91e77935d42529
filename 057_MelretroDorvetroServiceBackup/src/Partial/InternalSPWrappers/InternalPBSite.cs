/*
 * Captures a site collection's settings in a serializable record, either from an older upgrade
 * object or from a live SPSite. The live constructor reads template, locale, title and description
 * from the root web inside a disposing block. It then copies the site-level settings, features,
 * users, quota and user solutions. Most auto-properties are filled only on the live path; the
 * upgrade path leaves them at their defaults and sets only Language, CompatibilityLevel and
 * UserSolutions among them.
 */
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
        /// <summary>
        /// The only field with a setter, so RootWeb can be reassigned after construction.
        /// </summary>
        Guid rootWeb;
        readonly InternalPBUser secondaryContact;
        readonly bool syndicationEnabled;
        readonly InternalPBUser systemAccount;
        readonly SPUrlZone zone;
		readonly string webTemplate;
        readonly short configuration;
		readonly Guid webApplication;
		readonly string title;
		readonly string description;

        /// <summary>
        /// Name holds the site URL because both constructors pass it to the base as the name.
        /// </summary>
        internal string Url
        {
            get { return Name; }
        }
        
		internal Guid RootWeb
        {
            get { return rootWeb; }
            set { rootWeb = value; }
        }

		/// <summary>
		/// Starts as an empty list on every instance; neither constructor fills it.
		/// </summary>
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

        /// <summary>
        /// Joins the template and configuration with '#', e.g. template "STS" with configuration 0
        /// gives "STS#0".
        /// </summary>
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

        /// <summary>
        /// Language through UserDefinedWorkflowsEnabled are read from the live site only. An
        /// upgraded instance keeps false, null or 0 for them, apart from Language,
        /// CompatibilityLevel and UserSolutions.
        /// </summary>
        internal uint Language { get; private set; }
        internal int CompatibilityLevel { get; private set; }
        internal List<InternalPBUserSolution> UserSolutions { get; private set; }
        internal SPAdministrationSiteType AdministrationSiteType { get; private set; }
        internal bool AllowDesigner { get; private set; }
        internal ScriptSafeExternalEmbedding AllowExternalEmbedding { get; private set; }
        internal bool AllowMasterPageEditing { get; private set; }
        internal bool AllowRevertFromTemplate { get; private set; }
        internal bool AllowSelfServiceUpgrade { get; private set; }
        internal bool AllowSelfServiceUpgradeEvaluation { get; private set; }
        internal bool Archived { get; private set; }
        internal string AuditLogTrimmingCallout { get; private set; }
        internal int AuditLogTrimmingRetention { get; private set; }
        internal string FileNotFoundUrl { get; private set; }
        internal bool HideSystemStatusBar { get; private set; }
        internal bool InheritAllowSelfServiceUpgradeEvaluationSetting { get; private set; }
        internal bool InheritAllowSelfServiceUpgradeSetting { get; private set; }
        internal bool NeedsUpgrade { get; private set; }
        internal string OutgoingEmailAddress { get; private set; }
        internal bool ShareByEmailEnabled { get; private set; }
        internal bool ShareByLinkEnabled { get; private set; }
        internal bool ShowUrlStructure { get; private set; }
        internal bool TrimAuditLog { get; private set; }
        internal bool UserDefinedWorkflowsEnabled { get; private set; }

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
            // Owner and system account are always wrapped. The secondary contact stays null when
            // the source has none.
            this.owner = new InternalPBUser(site.Owner);
            if(site.SecondaryContact!=null)
                this.secondaryContact = new InternalPBUser(site.SecondaryContact);

            // Features keep only id and name on this path, while the live path wraps the whole
            // SPFeature.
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
            // The stored zone value is cast directly to the SPUrlZone enum.
            this.zone = (SPUrlZone)(site.Zone);
            this.webApplication = site.WebApplication;
            // Language copies the locale here, while the live constructor reads the root web's own
            // Language.
            this.Language = site.Locale;
            // A fixed value instead of one read from the source object.
            this.CompatibilityLevel = 14;
            // Upgraded sites start with no user solutions.
            this.UserSolutions = new List<InternalPBUserSolution>();
        }

        /// <summary>The site collection the backup is working on (SPDisposableObjectWrapper's SPSite).</summary>
        internal InternalPBSite() : this(SPDisposableObjectWrapper.Instance.SPSite) { }

        internal InternalPBSite(SPSite site): base(site.ID, site.Url)
        {
			Logger.Instance.Debug(String.Format("Backup: Site collection {0}", Name));
            // Dispose needed to clean unmanaged resources
            using (var rootWeb = site.RootWeb)
            {
                // The root web's id, template, configuration, locale, title and description
                // describe the whole collection in this record.
                this.rootWeb = rootWeb.ID;
                this.webTemplate = rootWeb.WebTemplate;
                this.configuration = rootWeb.Configuration;
                // The culture's LCID is stored as an unsigned value.
                this.locale = (uint)rootWeb.Locale.LCID;
                this.title = rootWeb.Title;
                this.description = rootWeb.Description;
                
                this.owner = new InternalPBUser(site.Owner);
                if(site.SecondaryContact!=null)
                    this.secondaryContact = new InternalPBUser(site.SecondaryContact);
                
                this.Language = rootWeb.Language;

                SPFeatureCollection features = site.Features;
                this.features = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFeatureList(features.Count);
                
                foreach (SPFeature feature in features)
                {
                    this.features.Add(new InternalPBFeature(feature));
                }
                this.hostHeaderIsSiteName = site.HostHeaderIsSiteName;
                this.portalName = site.PortalName;
                this.portalUrl = site.PortalUrl;
                this.quota = new InternalPBQuota(site.Quota);
                this.systemAccount = new InternalPBUser(site.SystemAccount);
                this.syndicationEnabled = site.SyndicationEnabled;
                this.zone = site.Zone;               
                // Only the web application's id is kept, not the object.
                this.webApplication = site.WebApplication.Id;
            }

            // These values come from the site itself, so they are read after the root web has been
            // disposed.
            this.CompatibilityLevel = site.CompatibilityLevel;
            this.UserSolutions = new List<InternalPBUserSolution>();
            // Each solution keeps just its solution id and name.
            foreach (SPUserSolution solution in site.Solutions)
                this.UserSolutions.Add(new InternalPBUserSolution(solution.SolutionId, solution.Name));
            this.AdministrationSiteType = site.AdministrationSiteType;
            this.AllowDesigner = site.AllowDesigner;
            this.AllowExternalEmbedding = site.AllowExternalEmbedding;
            this.AllowMasterPageEditing = site.AllowMasterPageEditing;
            this.AllowRevertFromTemplate = site.AllowRevertFromTemplate;
            this.AllowSelfServiceUpgrade = site.AllowSelfServiceUpgrade;
            this.AllowSelfServiceUpgradeEvaluation = site.AllowSelfServiceUpgradeEvaluation;
            this.Archived = site.Archived;
            this.AuditLogTrimmingCallout = site.AuditLogTrimmingCallout;
            this.AuditLogTrimmingRetention = site.AuditLogTrimmingRetention;
            this.FileNotFoundUrl = site.FileNotFoundUrl;
            this.HideSystemStatusBar = site.HideSystemStatusBar;
            this.InheritAllowSelfServiceUpgradeEvaluationSetting = site.InheritAllowSelfServiceUpgradeEvaluationSetting;
            this.InheritAllowSelfServiceUpgradeSetting = site.InheritAllowSelfServiceUpgradeSetting;
            this.NeedsUpgrade = site.NeedsUpgrade;
            this.OutgoingEmailAddress = site.OutgoingEmailAddress;
            this.ShareByEmailEnabled = site.ShareByEmailEnabled;
            this.ShareByLinkEnabled = site.ShareByLinkEnabled;
            // The source property is spelled ShowURLStructure.
            this.ShowUrlStructure = site.ShowURLStructure;
            this.TrimAuditLog = site.TrimAuditLog;
            this.UserDefinedWorkflowsEnabled = site.UserDefinedWorkflowsEnabled;
        }
    }
}
