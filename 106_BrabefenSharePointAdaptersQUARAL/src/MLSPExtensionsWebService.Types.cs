/*
 * The rest of the generated proxy that the other halves call: the completion delegates and argument
 * classes, the option types the operations take, and the fields behind the lock-free events.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    using System.ComponentModel;

    public partial class AddTermGroupCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddTermGroupCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class MLSPExtensionsWebService {
        private DeleteRoleAssignmentCompletedEventHandler DeleteRoleAssignmentCompletedEvent;
        private DeleteRoleCompletedEventHandler DeleteRoleCompletedEvent;
        private DeleteGroupCompletedEventHandler DeleteGroupCompletedEvent;
        private DeleteContentTypesCompletedEventHandler DeleteContentTypesCompletedEvent;
        private AddWebPartsCompletedEventHandler AddWebPartsCompletedEvent;
        private DeleteWebPartCompletedEventHandler DeleteWebPartCompletedEvent;
        private DeleteWebPartsCompletedEventHandler DeleteWebPartsCompletedEvent;
        private CloseWebPartsCompletedEventHandler CloseWebPartsCompletedEvent;
        private UpdateListItemStatusCompletedEventHandler UpdateListItemStatusCompletedEvent;
        private SetWelcomePageCompletedEventHandler SetWelcomePageCompletedEvent;
        private SetMasterPageCompletedEventHandler SetMasterPageCompletedEvent;
        private CorrectDefaultPageVersionsCompletedEventHandler CorrectDefaultPageVersionsCompletedEvent;
        private ValidateUserInfoCompletedEventHandler ValidateUserInfoCompletedEvent;
        private GetWebApplicationsCompletedEventHandler GetWebApplicationsCompletedEvent;
        private GetLanguagesAndWebTemplatesCompletedEventHandler GetLanguagesAndWebTemplatesCompletedEvent;
        private GetSiteQuotaTemplatesCompletedEventHandler GetSiteQuotaTemplatesCompletedEvent;
        private AddSiteCollectionCompletedEventHandler AddSiteCollectionCompletedEvent;
        private UpdateSiteCollectionSettingsCompletedEventHandler UpdateSiteCollectionSettingsCompletedEvent;
        private DeleteSiteCollectionCompletedEventHandler DeleteSiteCollectionCompletedEvent;
        private AddDocumentTemplatetoContentTypeCompletedEventHandler AddDocumentTemplatetoContentTypeCompletedEvent;
        private UpdateWebNavigationStructureCompletedEventHandler UpdateWebNavigationStructureCompletedEvent;
        private SetDocumentParsingCompletedEventHandler SetDocumentParsingCompletedEvent;
        private ModifyWebNavigationSettingsCompletedEventHandler ModifyWebNavigationSettingsCompletedEvent;
        private GetUserProfilesCompletedEventHandler GetUserProfilesCompletedEvent;
        private GetAudiencesCompletedEventHandler GetAudiencesCompletedEvent;
        private SetUserProfileCompletedEventHandler SetUserProfileCompletedEvent;
        private AddOrUpdateAudienceCompletedEventHandler AddOrUpdateAudienceCompletedEvent;
        private UpdateDocumentChunkedCompletedEventHandler UpdateDocumentChunkedCompletedEvent;
        private GetDocumentChunkedCompletedEventHandler GetDocumentChunkedCompletedEvent;
        private GetDocumentVersionChunkedCompletedEventHandler GetDocumentVersionChunkedCompletedEvent;
        private OpenFileCopySessionCompletedEventHandler OpenFileCopySessionCompletedEvent;
        private WriteChunkCompletedEventHandler WriteChunkCompletedEvent;
        private ReadChunkCompletedEventHandler ReadChunkCompletedEvent;
        private CloseFileCopySessionCompletedEventHandler CloseFileCopySessionCompletedEvent;
        private AddDocumentOptimisticallyCompletedEventHandler AddDocumentOptimisticallyCompletedEvent;
        private AddFolderOptimisticallyCompletedEventHandler AddFolderOptimisticallyCompletedEvent;
        private GetSP2013WorkflowsCompletedEventHandler GetSP2013WorkflowsCompletedEvent;
        private MigrateSP2013WorkflowsCompletedEventHandler MigrateSP2013WorkflowsCompletedEvent;
        private DeleteSP2013WorkflowsCompletedEventHandler DeleteSP2013WorkflowsCompletedEvent;
        private IsWorkflowServicesInstanceAvailableCompletedEventHandler IsWorkflowServicesInstanceAvailableCompletedEvent;
        private ExecuteCommandCompletedEventHandler ExecuteCommandCompletedEvent;
        private GetLockedSitesCompletedEventHandler GetLockedSitesCompletedEvent;
        private GetAddInsCompletedEventHandler GetAddInsCompletedEvent;
        private IsAppWebPartOnPageCompletedEventHandler IsAppWebPartOnPageCompletedEvent;
        private GetListWorkflowRunning2010CompletedEventHandler GetListWorkflowRunning2010CompletedEvent;
        private GetBrowserFileHandlingCompletedEventHandler GetBrowserFileHandlingCompletedEvent;
        private GetBcsApplicationsCompletedEventHandler GetBcsApplicationsCompletedEvent;
        private GetCustomProfilePropertyMappingCompletedEventHandler GetCustomProfilePropertyMappingCompletedEvent;
        private GetInfopathsCompletedEventHandler GetInfopathsCompletedEvent;
        private GetSecureStorageApplicationsCompletedEventHandler GetSecureStorageApplicationsCompletedEvent;
        private GetWebApplicationPoliciesCompletedEventHandler GetWebApplicationPoliciesCompletedEvent;
        private GetWorkflowAssociation2013CompletedEventHandler GetWorkflowAssociation2013CompletedEvent;
        private GetWorkflowAssociation2010CompletedEventHandler GetWorkflowAssociation2010CompletedEvent;
        private System.Threading.SendOrPostCallback AddDocumentTemplatetoContentTypeOperationCompleted;
        private System.Threading.SendOrPostCallback AddFormTemplateToContentTypeOperationCompleted;
        private System.Threading.SendOrPostCallback AddOrUpdateAudienceOperationCompleted;
        private System.Threading.SendOrPostCallback AddSiteCollectionOperationCompleted;
        private System.Threading.SendOrPostCallback AddTermstoreLanguagesOperationCompleted;
        private System.Threading.SendOrPostCallback Apply2013ThemeOperationCompleted;
        private System.Threading.SendOrPostCallback DeleteSiteCollectionOperationCompleted;
        private System.Threading.SendOrPostCallback GetAudiencesOperationCompleted;
        private System.Threading.SendOrPostCallback GetMySiteDataOperationCompleted;
        private System.Threading.SendOrPostCallback GetSiteQuotaTemplatesOperationCompleted;
        private System.Threading.SendOrPostCallback GetUserProfilesOperationCompleted;
        private System.Threading.SendOrPostCallback ModifyWebNavigationSettingsOperationCompleted;
        private System.Threading.SendOrPostCallback SetDocumentParsingOperationCompleted;
        private System.Threading.SendOrPostCallback SetUserProfileOperationCompleted;
        private System.Threading.SendOrPostCallback UpdateSiteCollectionSettingsOperationCompleted;
        private System.Threading.SendOrPostCallback UpdateWebNavigationStructureOperationCompleted;
        private System.Threading.SendOrPostCallback AddTermGroupOperationCompleted;

        public void AddTermGroupAsync(string targetTermStoreGuid, string termGroupXml, bool includeGroupXmlInResult, object userState) {
            if ((this.AddTermGroupOperationCompleted == null)) {
                this.AddTermGroupOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddTermGroupOperationCompleted);
            }
            this.InvokeAsync("AddTermGroup", new object[] {
                        targetTermStoreGuid,
                        termGroupXml,
                        includeGroupXmlInResult}, this.AddTermGroupOperationCompleted, userState);
        }

        private void OnAddTermGroupOperationCompleted(object arg) {
            if ((this.AddTermGroupCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddTermGroupCompleted(this, new AddTermGroupCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }

    public delegate void ActivateReusableWorkflowTemplatesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddAlertsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddDocumentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddDocumentChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddDocumentOptimisticallyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddDocumentTemplatetoContentTypeCompletedEventHandler(object sender, AddDocumentTemplatetoContentTypeCompletedEventArgs e);
    public delegate void AddFieldsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddFileToFolderCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddFolderCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddFolderOptimisticallyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddFolderToFolderCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddFormTemplateToContentTypeCompletedEventHandler(object sender, AddFormTemplateToContentTypeCompletedEventArgs e);
    public delegate void AddListItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddListItemChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddOrUpdateAudienceCompletedEventHandler(object sender, AddOrUpdateAudienceCompletedEventArgs e);
    public delegate void AddOrUpdateContentTypeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddOrUpdateGroupCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddOrUpdateRoleCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddReferencedTaxonomyDataCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddReusedTermsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddRoleAssignmentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddSiteCollectionCompletedEventHandler(object sender, AddSiteCollectionCompletedEventArgs e);
    public delegate void AddSiteUserCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddTermCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddTermGroupCompletedEventHandler(object sender, AddTermGroupCompletedEventArgs e);
    public delegate void AddTermSetCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddTermstoreLanguagesCompletedEventHandler(object sender, AddTermstoreLanguagesCompletedEventArgs e);
    public delegate void AddWebPartsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddWorkflowCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AddWorkflowAssociationCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void Apply2013ThemeCompletedEventHandler(object sender, Apply2013ThemeCompletedEventArgs e);
    public delegate void ApplyOrUpdateContentTypeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void BeginCompilingAllAudiencesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void CatalogDocumentToStoragePointFileShareEndpointCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void CloseFileCopySessionCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void CloseWebPartsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void CorrectDefaultPageVersionsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteAllAudiencesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteAudienceCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteContentTypesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteFolderCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteGroupCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteItemsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteListCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteRoleCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteRoleAssignmentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteSP2013WorkflowsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteSiteCollectionCompletedEventHandler(object sender, DeleteSiteCollectionCompletedEventArgs e);
    public delegate void DeleteWebCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteWebPartCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void DeleteWebPartsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void ExecuteCommandCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetAddInsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetAttachmentsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetAudiencesCompletedEventHandler(object sender, GetAudiencesCompletedEventArgs e);
    public delegate void GetBcsApplicationsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetBrowserFileHandlingCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetCustomProfilePropertyMappingCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetDocumentChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetDocumentVersionChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetExternalContentTypeOperationsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetExternalContentTypesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetExternalItemsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetFieldsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetFilesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetFoldersCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetInfopathsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetLanguagesAndWebTemplatesCompletedEventHandler(object sender, GetLanguagesAndWebTemplatesCompletedEventArgs e);
    public delegate void GetListCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListItemIDsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListItemVersionsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListItemsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListItemsByQueryCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListTemplatesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListWorkflowRunning2010CompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetListsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetLockedSitesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetMySiteDataCompletedEventHandler(object sender, GetMySiteDataCompletedEventArgs e);
    public delegate void GetPortalListingGroupsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetPortalListingIDsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetPortalListingsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetReferencedTaxonomyFullXmlCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSP2013WorkflowsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSecureStorageApplicationsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSiteCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSiteCollectionsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSiteCollectionsOnWebAppCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSiteQuotaTemplatesCompletedEventHandler(object sender, GetSiteQuotaTemplatesCompletedEventArgs e);
    public delegate void GetSiteUsersCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetStoragePointProfileConfigurationCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetSubWebsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermCollectionFromTermCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermCollectionFromTermSetCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermGroupsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermSetCollectionCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermSetsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermStoresCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermsFromTermSetCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetTermsFromTermSetItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetUserProfilesCompletedEventHandler(object sender, GetUserProfilesCompletedEventArgs e);
    public delegate void GetWebCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWebApplicationPoliciesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWebApplicationsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWebNavigationSettingsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWebNavigationStructureCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWebTemplatesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWorkflowAssociation2010CompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void GetWorkflowAssociation2013CompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void IsAppWebPartOnPageCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void IsListContainsInfoPathOrAspxItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void IsWorkflowServicesInstanceAvailableCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void MigrateSP2013WorkflowsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void ModifyWebNavigationSettingsCompletedEventHandler(object sender, ModifyWebNavigationSettingsCompletedEventArgs e);
    public delegate void OpenFileCopySessionCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void ReadChunkCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void ReorderContentTypesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void SetDocumentParsingCompletedEventHandler(object sender, SetDocumentParsingCompletedEventArgs e);
    public delegate void SetMasterPageCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void SetUserProfileCompletedEventHandler(object sender, SetUserProfileCompletedEventArgs e);
    public delegate void SetWelcomePageCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void StoragePointAvailableCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void StoragePointProfileConfiguredCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateDocumentCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateDocumentChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateGroupQuickLaunchCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateListItemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateListItemChunkedCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateListItemStatusCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void UpdateSiteCollectionSettingsCompletedEventHandler(object sender, UpdateSiteCollectionSettingsCompletedEventArgs e);
    public delegate void UpdateWebNavigationStructureCompletedEventHandler(object sender, UpdateWebNavigationStructureCompletedEventArgs e);
    public delegate void ValidateUserInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void WriteChunkCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public partial class AddDocumentTemplatetoContentTypeCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddDocumentTemplatetoContentTypeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class AddFormTemplateToContentTypeCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddFormTemplateToContentTypeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class AddOrUpdateAudienceCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddOrUpdateAudienceCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class AddSiteCollectionCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddSiteCollectionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class AddTermstoreLanguagesCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AddTermstoreLanguagesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class Apply2013ThemeCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal Apply2013ThemeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class DeleteSiteCollectionCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal DeleteSiteCollectionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class GetAudiencesCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal GetAudiencesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class GetLanguagesAndWebTemplatesCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal GetLanguagesAndWebTemplatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class GetMySiteDataCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal GetMySiteDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class GetSiteQuotaTemplatesCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal GetSiteQuotaTemplatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class GetUserProfilesCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal GetUserProfilesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class ModifyWebNavigationSettingsCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal ModifyWebNavigationSettingsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class SetDocumentParsingCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal SetDocumentParsingCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class SetUserProfileCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal SetUserProfileCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class UpdateSiteCollectionSettingsCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal UpdateSiteCollectionSettingsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    public partial class UpdateWebNavigationStructureCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal UpdateWebNavigationStructureCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public string Result { get { this.RaiseExceptionIfNecessary(); return ((string)(this.results[0])); } }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.brabefen.net/")]
    public partial class AdapterOptions {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.brabefen.net/")]
    public partial class AddSiteCollectionOptions : AdapterOptions {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.brabefen.net/")]
    public partial class UpdateSiteCollectionOptions : AdapterOptions {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.brabefen.net/")]
    public partial class ModifyNavigationOptions : AdapterOptions {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.brabefen.net/")]
    public partial class AddAudienceOptions : AdapterOptions {
    }

}
