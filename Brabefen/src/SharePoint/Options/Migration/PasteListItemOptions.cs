using Brabefen.Actions;
using Brabefen.Data.Filters;

namespace Brabefen.SharePoint.Options.Migration
{
    public enum ListItemCopyMode
    {
        Preserve,
        Overwrite,
        CheckModifiedDates
    }

    public class ColumnMappings
    {
        /// <summary>Fields (SPField) that pass this filter are copied; the rest are left out.</summary>
        public FilterExpressionList FieldsFilter { get; set; }
    }

    public class PasteListItemOptions : ActionOptions
    {
        public PasteListItemOptions()
        {
            ColumnMappings = new ColumnMappings();
            ItemCopyingMode = ListItemCopyMode.Preserve;
        }

        /// <summary>Copy only fields the target list has.</summary>
        public bool MapColumns { get; set; }

        /// <summary>Apply ColumnMappings.FieldsFilter.</summary>
        public bool FilterFields { get; set; }

        public ColumnMappings ColumnMappings { get; set; }

        public ListItemCopyMode ItemCopyingMode { get; set; }

        /// <summary>With CheckModifiedDates, an item already at the target is replaced only when the source is newer.</summary>
        public bool CheckModifiedDatesForItemsDocuments { get; set; }

        public bool CopyVersions { get; set; }
        public bool CopyMaxVersions { get; set; }
        public int MaximumVersionCount { get; set; }
        public bool PreserveItemIDs { get; set; }
        public bool PreserveDocumentIDs { get; set; }
        public bool CopyItemPermissions { get; set; }
        public bool ApplyNewContentTypes { get; set; }
        public bool RenameSpecificNodes { get; set; }
        public bool ResolveManagedMetadataByName { get; set; }
        public bool Verbose { get; set; }

        /// <summary>Log an operation for items left alone as well.</summary>
        public bool LogSkippedItems { get; set; }

        /// <summary>Per-node tasks (such as renames) to apply while pasting, keyed by source node URL.</summary>
        public System.Collections.Generic.Dictionary<string, string> TaskCollection { get; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    public class PasteFolderOptions : PasteListItemOptions
    {
        public bool CopyListItems { get; set; } = true;
        public bool CopySubFolders { get; set; } = true;
        public bool CopyFolderPermissions { get; set; }
        public bool OverwriteFolders { get; set; }
    }

    public class PasteListOptions : PasteFolderOptions
    {
        public bool CopyListPermissions { get; set; }
        public bool OverwriteLists { get; set; }
        public bool CopyWebOOBWorkflowAssociations { get; set; }
        public bool CopyWebSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyListOOBWorkflowAssociations { get; set; }
        public bool CopyListSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyContentTypeOOBWorkflowAssociations { get; set; }
        public bool CopyContentTypeSharePointDesignerNintexWorkflowAssociations { get; set; }
        public bool CopyWorkflowInstanceData { get; set; }
        public bool CopyInProgressWorkflows { get; set; }
        public bool CopyNintexDatabaseEntries { get; set; }
    }

    public class PasteSiteOptions : PasteListOptions
    {
        public bool PreserveMasterPage { get; set; }
        public bool CopyClosedWebParts { get; set; }
        public bool CopySiteWebParts { get; set; }
        public bool CopySiteFeatures { get; set; }
        public bool CopyNavigation { get; set; }
        public bool RecursivelyCopySubsites { get; set; }
        public bool ChangeWebTemplate { get; set; }
        public string WebTemplateName { get; set; }
        public bool OverwriteSites { get; set; }
        public bool CopyContentTypes { get; set; }
        public bool CopyCustomContent { get; set; }
        public bool CopyAllThemes { get; set; }
        public bool PreserveUIVersion { get; set; }
        public bool ApplyThemeToWeb { get; set; }
        public bool CopyListTemplateGallery { get; set; }
    }

    public class PasteSiteCollectionOptions : PasteSiteOptions
    {
        public string WebApplicationName { get; set; }
        public string LanguageCode { get; set; }
        public string ContentDatabaseName { get; set; }
        public string OwnerLogin { get; set; }
        public string SecondaryOwnerLogin { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string URL { get; set; }
        public bool CopyMasterPageGallery { get; set; }
        public bool CopyMasterPages { get; set; }
        public bool CopyPageLayouts { get; set; }
        public bool CopyOtherResources { get; set; }
        public bool CorrectMasterPageLinks { get; set; }
        public bool CopySiteQuota { get; set; }
        public bool CopyAuditSettings { get; set; }
    }
}
