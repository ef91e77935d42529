/*
 * Turns one restore request model into a configured paste action for one scope: list, folder,
 * site, site content, site collection or list items. Each public factory builds the action with an
 * object initializer, copying the user's choices from the model and fixing other options in code;
 * verbose output and logging of skipped items are switched on in every one. The three site-level
 * factories then apply a wider set of workflow flags through a shared private helper and decide
 * whether a web template change survives. The list, folder, site and item factories also pick the
 * item copy mode from the model's Overwrite flag. The class keeps no state, so the factories can
 * be called in any order and each call returns a new action.
 */
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Brabefen.SharePoint.Actions.Migration;
using Brabefen.SharePoint.Options;
using Brabefen.SharePoint.Options.Migration;

namespace Melretro.Dorvetro.Framework.ContentDB
{
    public class ActionBuilder
    {
        /// <summary>
        /// Builds a list paste action. ApplyNewContentTypes is always true here, whatever the model
        /// says, while the folder and item factories take it from the model. Only the list-level
        /// workflow flags are copied; the shared workflow helper is not called for lists.
        /// </summary>
        public static PasteListAction GetPasteListAction(BasicRestoreModel model)
        {
            var action = new PasteListAction
            {
                ActionOptions =
                {
                    CopyListItems = model.CopyListItems, //same as folder
                    CopySubFolders = model.CopySubFolders, //same as folder
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = model.PreserveItemIds,
                    PreserveDocumentIDs = model.PreserveDocumentIds,//folder
                    CopyListPermissions = model.CopyListPermissions,
                    CopyFolderPermissions = model.CopyFolderPermissions, //folder
                    CopyItemPermissions = model.CopyItemPermissions, //folder
                    CopyListSharePointDesignerNintexWorkflowAssociations = model.CopyListSharePointDesignerNintexWorkflowAssociations,
                    CopyListOOBWorkflowAssociations = model.CopyListOOBWorkflowAssociations,
                    ApplyNewContentTypes = true,
                    RenameSpecificNodes = model.RenameSpecificNodes,
                    ResolveManagedMetadataByName = false,
                    OverwriteLists = model.Overwrite,
                    Verbose = true, // same in folder action
                    LogSkippedItems = true//folder
                }
            };
            // Overwrite drives two options at once: OverwriteLists in the initializer and the item
            // copy mode here. For example, Overwrite false gives OverwriteLists false and
            // CheckModifiedDates, so items are compared by modified date rather than replaced
            // outright.
            if (model.Overwrite)
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.Overwrite;
            }
            else
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.CheckModifiedDates;
            }
            return action;
        }

        /// <summary>
        /// Builds a folder paste action. PreserveItemIDs is always false here, even when the model
        /// asks to keep item IDs, and CheckModifiedDatesForItemsDocuments is always true.
        /// </summary>
        public static PasteFolderAction GetPasteFolderAction(BasicRestoreModel model)
        {
            var action = new PasteFolderAction
            {
                ActionOptions =
                {
                    CopyListItems = model.CopyListItems,
                    CopySubFolders = model.CopySubFolders,
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = false,
                    PreserveDocumentIDs = model.PreserveDocumentIds,
                    CheckModifiedDatesForItemsDocuments = true,
                    ItemCopyingMode = ListItemCopyMode.Overwrite,
                    CopyFolderPermissions = model.CopyFolderPermissions,
                    CopyItemPermissions = model.CopyItemPermissions,
                    ApplyNewContentTypes = model.ApplyNewContentTypes,
                    RenameSpecificNodes = model.RenameSpecificNodes,
                    Verbose = true,
                    OverwriteFolders = model.Overwrite,
                    LogSkippedItems = true
                }
            };
            // Runs after the initializer, so the ItemCopyingMode set there is replaced. This
            // branch alone decides the final mode: Overwrite true gives Overwrite, false gives
            // CheckModifiedDates.
            if (model.Overwrite)
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.Overwrite;
            }
            else
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.CheckModifiedDates;
            }

            return action;
        }

        /// <summary>
        /// Copies workflow flags for four levels (web, list, content type and item data) from the
        /// model onto the options. The site, site content and site collection options are passed in
        /// as PasteListOptions, so their option types must convert to that type for these calls to
        /// compile. The list flags repeat values the site initializers already set from the same
        /// model. The web, content type and workflow-instance flags, and the list designer
        /// association flag, are set only here.
        /// </summary>
        private static void UpdateWorkflowsOptions(PasteListOptions actionOptions, BasicRestoreModel model)
        {
            //web
            actionOptions.CopyWebOOBWorkflowAssociations = model.CopyWebOOBWorkflowAssociations;
            actionOptions.CopyWebSharePointDesignerNintexWorkflowAssociations = model.CopyWebSharePointDesignerNintexWorkflowAssociations;			
            //list
            actionOptions.CopyListOOBWorkflowAssociations = model.CopyListOOBWorkflowAssociations;
            actionOptions.CopyListSharePointDesignerNintexWorkflowAssociations = model.CopyListSharePointDesignerNintexWorkflowAssociations;
            //contenttype			
            actionOptions.CopyContentTypeOOBWorkflowAssociations = model.CopyContentTypeOOBWorkflowAssociations;
            actionOptions.CopyContentTypeSharePointDesignerNintexWorkflowAssociations = model.CopyContentTypeSharePointDesignerNintexWorkflowAssociations;
            //item			
            actionOptions.CopyWorkflowInstanceData = model.CopyWorkflowInstanceData;
            actionOptions.CopyInProgressWorkflows = model.CopyInProgressWorkflows;
            actionOptions.CopyNintexDatabaseEntries = model.CopyNintexDatabaseEntries;
        }


        /// <summary>
        /// Builds a site paste action. RenameSpecificNodes is taken from the model's
        /// RenameCurrentName, not from its RenameSpecificNodes as in the list and folder factories.
        /// OverwriteLists stays true even when the model does not ask to overwrite.
        /// </summary>
        public static PasteSiteAction GetPasteWebSiteAction(BasicRestoreModel model)
        {
            var action = new PasteSiteAction
            {
                ActionOptions =
                {
                    PreserveMasterPage = model.PreserveMasterPage,
                    CopyListItems = model.CopyListItems,
                    CopySubFolders = model.CopySubFolders,
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = model.PreserveItemIds,
                    PreserveDocumentIDs = model.PreserveDocumentIds,
                    CopyListPermissions = model.CopyListPermissions,
                    CopyFolderPermissions = model.CopyFolderPermissions,
                    CopyItemPermissions = model.CopyItemPermissions,
                    CopyListOOBWorkflowAssociations = model.CopyListOOBWorkflowAssociations,
                    CopyClosedWebParts = model.CopyClosedWebParts,
                    CopySiteWebParts = model.CopySiteWebParts,
                    CopySiteFeatures = model.CopySiteFeatures,
                    CopyNavigation = model.CopyNavigation,
                    RecursivelyCopySubsites = model.RecursivelyCopySubsites,
                    RenameSpecificNodes = model.RenameCurrentName,
                    ChangeWebTemplate = model.ChangeWebTemplate,
                    ResolveManagedMetadataByName = false, //hidden option
                    ApplyNewContentTypes = true, //hidden
                    OverwriteSites = model.Overwrite,
                    OverwriteLists = true,
                    Verbose = true,
                    CopyAllThemes = true,
                    PreserveUIVersion = true,
                    ApplyThemeToWeb = true,
                    LogSkippedItems = true
                }
            };
            // Set after the initializer rather than inside it, unlike the other two site-level
            // factories; the resulting value is true in all three.
            action.ActionOptions.CopyContentTypes = true; //hidden
            // Without this call the web, content type and instance-data workflow options would
            // keep the defaults of the options object instead of the user's choices.
            UpdateWorkflowsOptions(action.ActionOptions, model);
            // A template change goes ahead only if both conditions hold. For example,
            // ChangeWebTemplate true with an empty DDLWebTemplateValue takes the else branch, and
            // ChangeWebTemplate is reset to false. The action is then never asked to change the
            // template without a template name.
            if (!string.IsNullOrEmpty(model.DDLWebTemplateValue) && model.ChangeWebTemplate)
            {
                action.ActionOptions.WebTemplateName = model.DDLWebTemplateValue;
            }
            else
            {
                action.ActionOptions.ChangeWebTemplate = false;
            }
            // Only OverwriteSites and the item mode follow the model here. A false Overwrite still
            // leaves OverwriteLists true, with items compared by modified date.
            if (model.Overwrite)
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.Overwrite;
            }
            else
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.CheckModifiedDates;
            }

            return action;
        }

        /// <summary>
        /// Builds a site content paste action. Its options match the site action's, with
        /// CopyCustomContent added. No item copy mode is assigned, so it keeps the options type's
        /// default whatever Overwrite is.
        /// </summary>
        public static PasteSiteContentAction GetPasteSiteContentAction(BasicRestoreModel model)
        {
            var action = new PasteSiteContentAction
            {
                ActionOptions =
                {
                    PreserveMasterPage = model.PreserveMasterPage,
                    CopyListItems = model.CopyListItems,
                    CopySubFolders = model.CopySubFolders,
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = model.PreserveItemIds,
                    PreserveDocumentIDs = model.PreserveDocumentIds,
                    CopyListPermissions = model.CopyListPermissions,
                    CopyFolderPermissions = model.CopyFolderPermissions,
                    CopyItemPermissions = model.CopyItemPermissions,
                    CopyListOOBWorkflowAssociations = model.CopyListOOBWorkflowAssociations,
                    CopyClosedWebParts = model.CopyClosedWebParts,
                    CopySiteWebParts = model.CopySiteWebParts,
                    CopySiteFeatures = model.CopySiteFeatures,
                    CopyNavigation = model.CopyNavigation,
                    RecursivelyCopySubsites = model.RecursivelyCopySubsites,
                    RenameSpecificNodes = model.RenameCurrentName,
                    ChangeWebTemplate = model.ChangeWebTemplate,
                    ResolveManagedMetadataByName = false, //hidden option
                    ApplyNewContentTypes = true, //hidden
                    OverwriteSites = model.Overwrite,
                    OverwriteLists = true,
                    Verbose = true,
                    CopyContentTypes = true,//hid
                    CopyCustomContent = true,
                    CopyAllThemes = true,
                    PreserveUIVersion = true,
                    ApplyThemeToWeb = true,
                    LogSkippedItems = true
                }
            };
            // Applies the same four levels of workflow flags as for a whole site.
            UpdateWorkflowsOptions(action.ActionOptions, model);
            // Same template rule as the site factory: a missing template name cancels the
            // requested change.
            if (!string.IsNullOrEmpty(model.DDLWebTemplateValue) && model.ChangeWebTemplate)
            {
                action.ActionOptions.WebTemplateName = model.DDLWebTemplateValue;
            }
            else
            {
                action.ActionOptions.ChangeWebTemplate = false;
            }

            return action;
        }

        /// <summary>
        /// Builds a site collection paste action. OverwriteSites and OverwriteLists are always true
        /// here and model.Overwrite is never read, so the overwrite choice in the request has no
        /// effect on this scope.
        /// </summary>
        public static PasteSiteCollectionAction GetPasteSiteCollectionAction(BasicRestoreModel model)
        {
            // Name and URL depend on whether Path is the root. Path "/" gives Name null and URL
            // "/", so SiteUrl is dropped. Path "/sites/" with SiteUrl "hr" gives Name "hr" and URL
            // "/sites/hr", which is a plain concatenation with no separator added between the two
            // parts.
            var action = new PasteSiteCollectionAction
            {
                ActionOptions =
                {
                    WebApplicationName = model.WebApplicationName,
                    LanguageCode = model.LanguageCode,
                    ContentDatabaseName = model.ContentDataBaseName,
                    OwnerLogin = model.OwnerLogin,
                    SecondaryOwnerLogin = model.SecondaryOwnerLogin,
                    Name = model.Path == "/" ? null : model.SiteUrl,
                    Path = model.Path,
                    URL = model.Path + (model.Path == "/" ? string.Empty : model.SiteUrl),
                    CopyMasterPageGallery = model.CopyMasterPageGallery,
                    CopyMasterPages = model.CopyMasterPages,
                    PreserveMasterPage = model.PreserveMasterPage,
                    CopyPageLayouts = model.CopyPageLayouts,
                    CopyOtherResources = model.CopyOtherResources,
                    CorrectMasterPageLinks = model.CorrectMasterPageLinks,
                    CopySiteQuota = model.CopySiteQuota,
                    CopyAuditSettings = model.CopyAuditSettings,
                    CopyListItems = model.CopyListItems,
                    CopySubFolders = model.CopySubFolders, //same as list
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = model.PreserveItemIds, //same as list
                    PreserveDocumentIDs = model.PreserveDocumentIds,
                    CopyListPermissions = model.CopyListPermissions, //same as list
                    CopyFolderPermissions = model.CopyFolderPermissions, //same as list
                    CopyItemPermissions = model.CopyItemPermissions, //same as list
                    CopyListOOBWorkflowAssociations = model.CopyListOOBWorkflowAssociations,
                    CopyClosedWebParts = model.CopyClosedWebParts,
                    CopySiteWebParts = model.CopySiteWebParts,
                    CopySiteFeatures = model.CopySiteFeatures,
                    CopyNavigation = model.CopyNavigation,
                    RecursivelyCopySubsites = model.RecursivelyCopySubsites,
                    RenameSpecificNodes = model.RenameCurrentName,
                    ChangeWebTemplate = model.ChangeWebTemplate,
                    ResolveManagedMetadataByName = false, //hidden option
                    ApplyNewContentTypes = true, //hidden
                    OverwriteSites = true,
                    OverwriteLists = true,
                    Verbose = true,
                    CopyContentTypes = true, //hid
                    CopyListTemplateGallery = true,
                    CopyCustomContent = true,
                    CopyAllThemes = true,
                    PreserveUIVersion = true,
                    ApplyThemeToWeb = true,
                    LogSkippedItems = true
                }
            };
            // Overwrites the list workflow flag from the initializer with the same model value and
            // adds the web, content type and instance-data flags.
            UpdateWorkflowsOptions(action.ActionOptions, model);
            // A template change needs both the flag and a non-empty template name; otherwise the
            // change is turned off.
            if (!string.IsNullOrEmpty(model.DDLWebTemplateValue) && model.ChangeWebTemplate)
            {
                action.ActionOptions.WebTemplateName = model.DDLWebTemplateValue;
            }
            else
            {
                action.ActionOptions.ChangeWebTemplate = false;
            }
            return action;
        }

        /// <summary>
        /// Builds an action for individual list items. It sets only item-level options: versions,
        /// IDs, item permissions and content types. It has no list, folder, site or workflow
        /// settings.
        /// </summary>
        public static PasteListItemAction GetPasteItemsAction(BasicRestoreModel model)
        {
            var action = new PasteListItemAction
            {
                ActionOptions =
                {
                    ApplyNewContentTypes = model.ApplyNewContentTypes,
                    CopyVersions = model.CopyVersions,
                    PreserveItemIDs = model.PreserveItemIds,
                    PreserveDocumentIDs = model.PreserveDocumentIds,
                    CopyItemPermissions = model.CopyItemPermissions,
                    ResolveManagedMetadataByName = false,
                    Verbose = true,
                    LogSkippedItems = true
                }
            };
            // Same rule as the list and folder factories: Overwrite true replaces the target
            // items, and false gives CheckModifiedDates.
            if (model.Overwrite)
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.Overwrite;
            }
            else
            {
                action.ActionOptions.ItemCopyingMode = ListItemCopyMode.CheckModifiedDates;
            }
            return action;
        }
    }
}
