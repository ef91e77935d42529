/*
 * Declares, on a SOAP-over-HTTP client proxy, one completion event per remote operation, so
 * callers can subscribe to results without blocking. Each event is an instance-level, field-like
 * delegate that stays null until a handler is added, so handlers on one proxy instance are never
 * seen by another.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef
{
    public partial class MLSPExtensionsWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public event GetMySiteDataCompletedEventHandler GetMySiteDataCompleted;
        
        public event AddFormTemplateToContentTypeCompletedEventHandler AddFormTemplateToContentTypeCompleted;
        
        public event Apply2013ThemeCompletedEventHandler Apply2013ThemeCompleted;
        
        public event AddTermstoreLanguagesCompletedEventHandler AddTermstoreLanguagesCompleted;
        
        public event AddTermGroupCompletedEventHandler AddTermGroupCompleted;
        
        public event AddReferencedTaxonomyDataCompletedEventHandler AddReferencedTaxonomyDataCompleted;
        
        public event AddReusedTermsCompletedEventHandler AddReusedTermsCompleted;
        
        public event AddTermSetCompletedEventHandler AddTermSetCompleted;
        
        public event AddTermCompletedEventHandler AddTermCompleted;
        
        /// <summary>
        /// This event is separate from the web-application variant below, so a handler attached
        /// here is never called for that operation.
        /// </summary>
        public event GetSiteCollectionsCompletedEventHandler GetSiteCollectionsCompleted;
        
        public event GetSiteCollectionsOnWebAppCompletedEventHandler GetSiteCollectionsOnWebAppCompleted;
        
        public event GetSiteCompletedEventHandler GetSiteCompleted;
        
        public event GetWebCompletedEventHandler GetWebCompleted;
        
        public event GetWebNavigationSettingsCompletedEventHandler GetWebNavigationSettingsCompleted;
        
        public event GetWebNavigationStructureCompletedEventHandler GetWebNavigationStructureCompleted;
        
        public event GetWebTemplatesCompletedEventHandler GetWebTemplatesCompleted;
        
        public event GetSubWebsCompletedEventHandler GetSubWebsCompleted;
        
        public event GetListsCompletedEventHandler GetListsCompleted;
        
        public event GetListCompletedEventHandler GetListCompleted;
        
        public event GetFoldersCompletedEventHandler GetFoldersCompleted;
        
        /// <summary>
        /// Each event keeps its own handler list, so a handler attached for IDs is never called
        /// when the items event below fires.
        /// </summary>
        public event GetListItemIDsCompletedEventHandler GetListItemIDsCompleted;
        
        public event GetListItemsCompletedEventHandler GetListItemsCompleted;
        
        public event GetListItemsByQueryCompletedEventHandler GetListItemsByQueryCompleted;
        
        public event GetListItemVersionsCompletedEventHandler GetListItemVersionsCompleted;
        
        public event GetAttachmentsCompletedEventHandler GetAttachmentsCompleted;
        
        public event GetFieldsCompletedEventHandler GetFieldsCompleted;
        
        public event GetSiteUsersCompletedEventHandler GetSiteUsersCompleted;
        
        /// <summary>
        /// Removing a handler with -= only takes off a handler that was added to this same event.
        /// </summary>
        public event GetListTemplatesCompletedEventHandler GetListTemplatesCompleted;
    }
}
