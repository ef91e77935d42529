/*
 * Holds one restore job's settings as plain mutable properties and fills in defaults that depend
 * on the kind of content being restored. Both constructors end by calling DefaultInitialization,
 * which switches on cdbRootType and runs exactly one private initializer. The site collection and
 * web initializers also share the workflow defaults in InitializeDefaultWorkflowsOptions. Callers
 * then adjust individual properties and call IsValid, which returns an empty string when no
 * problem is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Melretro.Dorvetro.Shared.ContentDB.RestoreModels
{
    /// <summary>
    /// With binary serialization, every object reachable from these properties, such as the
    /// SpContentNode and SpContentTree values, must also be serializable or the formatter throws.
    /// </summary>
    [Serializable]
    public class BasicRestoreModel
    {
        /// <summary>
        /// The pattern accepts 1 to 128 characters from outside an excluded set of special
        /// characters. It rejects a name that starts with a dot, contains two dots in a row, or
        /// ends with a dot, so "a.b" passes while ".a", "a..b" and "a." fail.
        /// </summary>
        protected const string NameRegex =
        "^(?!\\..*)(?!.*\\.\\.)(?=.*[^.]$)[^\\u0022#%&*:\\u003C\\u003E?\\\\/{|}~\u007F]{1,128}$";

        //
        // -------------------------------------------------------------------------------
        // PROPERTIES
        // ------------------------------------------------------------------------------
        //
        public CdbRestoreType Type { get; set; }
        /// <summary>
        /// Chooses which defaults DefaultInitialization applies; it is separate from Type, which
        /// only the second constructor sets.
        /// </summary>
        public SpContentType cdbRootType { get; set; }
        public bool IsInPlaceRestore { get; set; }
        public string SourceScope { get; set; }
        public string TargetScope { get; set; }
        public string SPServerId { get; set; }
        public string DatabaseServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserAccountName { get; set; }
        public string JobNotificationEmail { get; set; }
        public string SourceDescription { get; set; }
        public string TargetDescription { get; set; }
        /// <summary>
        /// Gates the name check in IsValid; while it is false, NewName is not validated at all.
        /// </summary>
        public bool RenameCurrentName { get; set; }
        public bool Overwrite { get; set; }
        public string NewName { get; set; }
        public SpContentMetadata MetaDataInformation { get; set; }
        public SpContentNode SourceNode { get; set; }
        public SpContentNode TargetNode { get; set; }
        public List<SpContentTree> Source { get; set; }
        public bool CopyMaxVersions { get; set; }
        /// <summary>
        /// The initializers pair it with CopyMaxVersions set to false, giving a default of one
        /// version where it is set.
        /// </summary>
        public int NumVersions { get; set; }
        public string WebApplicationName { get; set; }
        public string LanguageCode { get; set; }
        public string ContentDataBaseName { get; set; }
        public string OwnerLogin { get; set; }
        public string SecondaryOwnerLogin { get; set; }
        public string Path { get; set; }
        public string SiteUrl { get; set; }
        public bool CopyMasterPageGallery { get; set; }
        public bool CopyMasterPages { get; set; }
        public bool CopyPageLayouts { get; set; }
        public bool CopyOtherResources { get; set; }
        public bool CorrectMasterPageLinks { get; set; }
        public bool CopySiteQuota { get; set; }
        public bool CopyAuditSettings { get; set; }
        public bool CopyClosedWebParts { get; set; }
        public bool PreserveMasterPage { get; set; }
        public bool CopySiteWebParts { get; set; }
        public bool CopySiteFeatures { get; set; }
        public bool CopyNavigation { get; set; }
        public bool RecursivelyCopySubsites { get; set; }
        public bool RenameSpecificNodes { get; set; }
        public bool ChangeWebTemplate { get; set; }
        public string DDLWebTemplateValue { get; set; }
        public bool SiteRenamed { get; set; }
        public string NewSiteCollectionName { get; set; }
        public bool CopyWebOOBWorkflowAssociations { get; set; }
        public bool CopyWebSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyContentTypeOOBWorkflowAssociations { get; set; }
        public bool CopyContentTypeSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyWorkflowInstanceData { get; set; }
        public bool CopyInProgressWorkflows { get; set; }
        public bool CopyNintexDatabaseEntries { get; set; }
        public bool CopyListItems { get; set; }
        public bool CopySubFolders { get; set; }
        public bool CopyVersions { get; set; }
        public bool PreserveItemIds { get; set; }
        public bool PreserveDocumentIds { get; set; }
        public bool CopyListPermissions { get; set; }
        public bool CopyFolderPermissions { get; set; }
        public bool CopyItemPermissions { get; set; }
        public bool CopyListSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyListOOBWorkflowAssociations { get; set; }
        public bool FolderApplyContentTypes { get; set; }
        public bool ApplyNewContentTypes { get; set; }

        /// <param name="type">root type of this restore model</param>
        public BasicRestoreModel(SpContentType type)
        {
            // This must be assigned before DefaultInitialization runs, because the switch reads it
            // to pick the initializer.
            cdbRootType = type;
            DefaultInitialization();
        }

        /// <summary>
        /// Constructor, basic restore model. 
        /// </summary>
        /// <param name="sourceScope">Description what is the source restore scope, source repository name, container scope, all server, and so on.</param>
        /// <param name="sourcePath">Path of what is goijng be restored</param>
        /// <param name="databaseServer">Content Database Server to restore from</param>
        /// <param name="databaseName">Content Database name to restore from</param>
        /// <param name="type">Cdb restore type. This means restore from content database on a specific database level. </param>
        public BasicRestoreModel(
            string sourceScope, string sourcePath,
            string targetScope, string targetPath,
            string databaseServer, string databaseName,
            CdbRestoreType type)
        {
            // This constructor never assigns cdbRootType, so the defaults applied are those for
            // that enum's default value.
            SourceScope = sourceScope;
            SourceDescription = sourcePath;
            TargetScope = targetScope;
            TargetDescription = targetPath;
            DatabaseServerName = databaseServer;
            DatabaseName = databaseName;
            Type = type;
            // DefaultInitialization is virtual, so a subclass override runs here before the
            // subclass's own constructor body has executed.
            DefaultInitialization();
        }

        /// <summary>
        /// Returns the accumulated error text, with an empty string meaning valid. Callers must
        /// test for emptiness rather than for null.
        /// </summary>
        public virtual string IsValid()
        {
            var errorMessage = string.Empty;
            // A new Regex is built on each call; the pattern is constant, so every call gives the
            // same result.
            var regex = new Regex(NameRegex);
            // NewName must be non-null when RenameCurrentName is true, because Regex.IsMatch
            // throws on a null input. For example, RenameCurrentName true with NewName "Docs..Old"
            // adds the message, while RenameCurrentName false returns an empty string whatever
            // NewName holds.
            if (RenameCurrentName && !regex.IsMatch(NewName))
            {
                errorMessage += @"This is not a valid SharePoint List name.";
            }
            return errorMessage;
        } 

        /// <summary>
        /// Default parameters to show the content.
        /// </summary>
        protected virtual void DefaultInitialization()
        {
            // Root types not listed here match no case, so their bools stay false and their
            // strings stay null.
            switch (cdbRootType)
            {
                case SpContentType.SiteCollection:
                    InitializeSiteCollectionProperties();
                    break;
                case SpContentType.Web:
                    InitializeSiteProperties();
                    break;
                case SpContentType.List:
                    InitializeListProperties();
                    break;
                // Both folder kinds share the same defaults.
                case SpContentType.Folder:
                case SpContentType.FormFolder:
                    InitializeFoldersProperties();
                    break;
                // List items and files share the same defaults.
                case SpContentType.ListItem:
                case SpContentType.File:
                    InitializeItemsProperties();
                    break;
            }
        }

        /// <summary>
        /// List restores copy content and permissions at every level but leave out workflow
        /// associations, unlike site and web restores.
        /// </summary>
        private void InitializeListProperties()
        {
            CopyListItems = true;
            CopySubFolders = true;
            CopyVersions = true;
            PreserveItemIds = false;
            PreserveDocumentIds = false;
            CopyListPermissions = true;
            CopyFolderPermissions = true;
            CopyItemPermissions = true;
            RenameCurrentName = false;
            CopyMaxVersions = false;
            NumVersions = 1;
            // These are set to false here, whereas InitializeDefaultWorkflowsOptions sets them to
            // true for site collection and web roots.
            CopyListOOBWorkflowAssociations = false;
            CopyListSharePointDesignerNintexWorkflowAssociations = false;
        }
        private void InitializeSiteCollectionProperties()
        {
            // Starting these strings empty rather than null lets callers read them without null
            // checks.
            SecondaryOwnerLogin = String.Empty;
            CopySiteQuota = true;
            CopyAuditSettings = true;
            ChangeWebTemplate = false;
            SiteRenamed = false;
            // NewName starts empty, and RenameCurrentName is left false, so IsValid passes for a
            // fresh site-collection model.
            NewName = String.Empty;
            RecursivelyCopySubsites = true;
            CopyNavigation = true;
            CopySiteFeatures = true;
            CopyListItems = true;
            CopySubFolders = true;
            CopyVersions = true;
            PreserveItemIds = false;
            PreserveDocumentIds = false;
            // This call only sets workflow properties that no other line in this method touches,
            // so its place in the sequence does not change the result.
            InitializeDefaultWorkflowsOptions();
            CopyListPermissions = true;
            CopyFolderPermissions = true;
            CopyItemPermissions = true;
            CopySiteWebParts = true;
            CopyClosedWebParts = false;
            CopyMasterPageGallery = true;
            CopyMasterPages = true;
            CopyPageLayouts = true;
            CopyOtherResources = true;
            CorrectMasterPageLinks = true;
            PreserveMasterPage = true;
            LanguageCode = "";
            Path = "";
            CopyMaxVersions = false;
            // With CopyMaxVersions false, one version is the default count.
            NumVersions = 1;
        }
        /// <summary>
        /// These web defaults mirror the site-collection content and permission defaults but leave
        /// out quota, audit and master-page settings.
        /// </summary>
        private void InitializeSiteProperties()
        {
            CopyListItems = true;
            CopySubFolders = true;
            CopyVersions = true;
            PreserveItemIds = false;
            PreserveDocumentIds = false;
            CopyListPermissions = true;
            CopyFolderPermissions = true;
            CopyItemPermissions = true;
            CopyClosedWebParts = false;
            CopySiteWebParts = true;
            CopySiteFeatures = true;
            CopyNavigation = true;
            // Subsites are copied by default, so a web restore takes its whole subtree.
            RecursivelyCopySubsites = true;
            RenameSpecificNodes = false;
            ChangeWebTemplate = false;
            CopyMaxVersions = false;
            NumVersions = 1;
            InitializeDefaultWorkflowsOptions();
        }
        /// <summary>
        /// Folder restores default to applying new content types and copying the folder's contents
        /// with their permissions.
        /// </summary>
        private void InitializeFoldersProperties()
        {
            ApplyNewContentTypes = true;
            CopyListItems = true;
            CopySubFolders = true;
            CopyVersions = true;
            PreserveItemIds = false;
            CopyFolderPermissions = true;
            CopyItemPermissions = true;
            RenameSpecificNodes = false;
            CopyMaxVersions = false;
            NumVersions = 1;
        }
        /// <summary>
        /// Item restores set only item-level options; list- and folder-level flags keep their
        /// defaults.
        /// </summary>
        private void InitializeItemsProperties()
        {
            ApplyNewContentTypes = true;
            CopyVersions = true;
            PreserveItemIds = false;
            PreserveDocumentIds = false;
            CopyItemPermissions = true;
            CopyMaxVersions = false;
            NumVersions = 1;
        }

        /// <summary>
        /// Shared by the site-collection and web initializers. It turns on every workflow
        /// association and instance option except the Nintex database entries.
        /// </summary>
        private void InitializeDefaultWorkflowsOptions()
        {
            CopyWebOOBWorkflowAssociations = true;
            CopyWebSharePointDesignerNintexWorkflowAssociations = true;
            CopyListOOBWorkflowAssociations = true;
            CopyListSharePointDesignerNintexWorkflowAssociations = true;
            CopyContentTypeOOBWorkflowAssociations = true;
            CopyContentTypeSharePointDesignerNintexWorkflowAssociations = true;
            CopyWorkflowInstanceData = true;
            CopyInProgressWorkflows = true;
            CopyNintexDatabaseEntries = false;
        }

    }
}
