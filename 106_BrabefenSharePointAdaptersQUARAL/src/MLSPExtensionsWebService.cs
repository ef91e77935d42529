#pragma warning disable 1591

namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    public partial class MLSPExtensionsWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <remarks/>
        public event AddOrUpdateContentTypeCompletedEventHandler AddOrUpdateContentTypeCompleted;

        /// <remarks/>
        public event ApplyOrUpdateContentTypeCompletedEventHandler ApplyOrUpdateContentTypeCompleted;

        /// <remarks/>
        public event ReorderContentTypesCompletedEventHandler ReorderContentTypesCompleted;

        /// <remarks/>
        public event AddFieldsCompletedEventHandler AddFieldsCompleted;

        /// <remarks/>
        public event DeleteItemCompletedEventHandler DeleteItemCompleted;

        /// <remarks/>
        public event DeleteItemsCompletedEventHandler DeleteItemsCompleted;

        /// <remarks/>
        public event DeleteFolderCompletedEventHandler DeleteFolderCompleted;

        /// <remarks/>
        public event DeleteListCompletedEventHandler DeleteListCompleted;

        /// <remarks/>
        public event DeleteWebCompletedEventHandler DeleteWebCompleted;

        /// <remarks/>
        public event AddFolderCompletedEventHandler AddFolderCompleted;

        /// <remarks/>
        public event AddFolderToFolderCompletedEventHandler AddFolderToFolderCompleted;

        /// <remarks/>
        public event AddListItemCompletedEventHandler AddListItemCompleted;

        /// <remarks/>
        public event UpdateListItemCompletedEventHandler UpdateListItemCompleted;

        /// <remarks/>
        public event AddDocumentCompletedEventHandler AddDocumentCompleted;

        /// <remarks/>
        public event AddFileToFolderCompletedEventHandler AddFileToFolderCompleted;

        /// <remarks/>
        public event UpdateDocumentCompletedEventHandler UpdateDocumentCompleted;

        /// <remarks/>
        public event AddSiteUserCompletedEventHandler AddSiteUserCompleted;

        /// <remarks/>
        public event AddRoleAssignmentCompletedEventHandler AddRoleAssignmentCompleted;

        /// <remarks/>
        public event AddOrUpdateRoleCompletedEventHandler AddOrUpdateRoleCompleted;

        /// <remarks/>
        public event AddOrUpdateGroupCompletedEventHandler AddOrUpdateGroupCompleted;

        /// <remarks/>
        public event UpdateGroupQuickLaunchCompletedEventHandler UpdateGroupQuickLaunchCompleted;

        /// <remarks/>
        public event AddAlertsCompletedEventHandler AddAlertsCompleted;

        /// <remarks/>
        public event AddWorkflowAssociationCompletedEventHandler AddWorkflowAssociationCompleted;

        /// <remarks/>
        public event ActivateReusableWorkflowTemplatesCompletedEventHandler ActivateReusableWorkflowTemplatesCompleted;

        /// <remarks/>
        public event AddWorkflowCompletedEventHandler AddWorkflowCompleted;

        /// <remarks/>
        public event BeginCompilingAllAudiencesCompletedEventHandler BeginCompilingAllAudiencesCompleted;

        /// <remarks/>
        public event DeleteAllAudiencesCompletedEventHandler DeleteAllAudiencesCompleted;

        /// <remarks/>
        public event DeleteAudienceCompletedEventHandler DeleteAudienceCompleted;
    }
}

#pragma warning restore 1591
