/*
 * Holds the completion events for the SOAP client proxy derived from SoapHttpClientProtocol, one
 * event per remote operation, each backed by a private delegate field of its own handler type.
 * Subscribers attach and detach through explicit add and remove accessors. These accessors rebuild
 * the stored multicast delegate with Delegate.Combine or Delegate.Remove and write the result back
 * to the field. No field is shared between two events, so subscribing to one operation's
 * completion never touches another's handlers. Every field starts null and goes back to null
 * whenever its last handler is removed.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    public partial class MLSPExtensionsWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// This field is the backing store for IsListContainsInfoPathOrAspxItemCompleted. It holds
        /// the whole invocation list as one immutable multicast delegate. Each add or remove
        /// replaces the field with a new delegate and never changes the old one in place.
        /// </summary>
        private IsListContainsInfoPathOrAspxItemCompletedEventHandler IsListContainsInfoPathOrAspxItemCompletedEvent;
        
        /// <summary>
        /// This field and each one after it follow the pattern above, one field per event. Each
        /// field's delegate type matches its event's type, so a handler for one operation cannot be
        /// stored in another operation's field.
        /// </summary>
        private GetTermStoresCompletedEventHandler GetTermStoresCompletedEvent;
        
        private GetTermGroupsCompletedEventHandler GetTermGroupsCompletedEvent;
        
        private GetTermSetsCompletedEventHandler GetTermSetsCompletedEvent;
        
        private GetTermsFromTermSetCompletedEventHandler GetTermsFromTermSetCompletedEvent;
        
        private GetTermsFromTermSetItemCompletedEventHandler GetTermsFromTermSetItemCompletedEvent;
        
        private GetExternalContentTypesCompletedEventHandler GetExternalContentTypesCompletedEvent;
        
        private GetExternalItemsCompletedEventHandler GetExternalItemsCompletedEvent;
        
        private GetExternalContentTypeOperationsCompletedEventHandler GetExternalContentTypeOperationsCompletedEvent;
        
        private GetPortalListingGroupsCompletedEventHandler GetPortalListingGroupsCompletedEvent;
        
        private GetPortalListingIDsCompletedEventHandler GetPortalListingIDsCompletedEvent;
        
        private GetPortalListingsCompletedEventHandler GetPortalListingsCompletedEvent;
        
        private GetTermSetCollectionCompletedEventHandler GetTermSetCollectionCompletedEvent;
        
        private GetTermCollectionFromTermSetCompletedEventHandler GetTermCollectionFromTermSetCompletedEvent;
        
        private GetTermCollectionFromTermCompletedEventHandler GetTermCollectionFromTermCompletedEvent;
        
        private GetReferencedTaxonomyFullXmlCompletedEventHandler GetReferencedTaxonomyFullXmlCompletedEvent;
        
        private GetFilesCompletedEventHandler GetFilesCompletedEvent;
        
        private StoragePointAvailableCompletedEventHandler StoragePointAvailableCompletedEvent;
        
        private GetStoragePointProfileConfigurationCompletedEventHandler GetStoragePointProfileConfigurationCompletedEvent;
        
        private StoragePointProfileConfiguredCompletedEventHandler StoragePointProfileConfiguredCompletedEvent;
        
        private ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler ConfigureStoragePointFileShareEndpointAndProfileCompletedEvent;
        
        private CatalogDocumentToStoragePointFileShareEndpointCompletedEventHandler CatalogDocumentToStoragePointFileShareEndpointCompletedEvent;
        
        private AddListItemChunkedCompletedEventHandler AddListItemChunkedCompletedEvent;
        
        private UpdateListItemChunkedCompletedEventHandler UpdateListItemChunkedCompletedEvent;
        
        private AddDocumentChunkedCompletedEventHandler AddDocumentChunkedCompletedEvent;
        
        /// <summary>
        /// The explicit accessors expose only subscribe and unsubscribe. The delegate itself stays
        /// in the private field, so outside code can neither invoke the list nor overwrite it with
        /// a single assignment.
        /// </summary>
        public event IsListContainsInfoPathOrAspxItemCompletedEventHandler IsListContainsInfoPathOrAspxItemCompleted {
            add {
                // When the field is null, Delegate.Combine returns value itself. When value is
                // null, it returns the field unchanged, so adding null does nothing. For example,
                // a null field plus h1 gives h1, and adding h2 then gives [h1, h2], invoked in
                // that order. The cast is needed because Combine returns the base Delegate type.
                this.IsListContainsInfoPathOrAspxItemCompletedEvent = ((IsListContainsInfoPathOrAspxItemCompletedEventHandler)(System.Delegate.Combine(this.IsListContainsInfoPathOrAspxItemCompletedEvent, value)));
            }
            remove {
                // Delegate.Remove drops the last occurrence of value. If value is absent or null,
                // the field stays as it was, and removing the only handler leaves null. For
                // example, [h1, h2, h1] minus h1 gives [h1, h2]. Removing from a null field also
                // returns null.
                this.IsListContainsInfoPathOrAspxItemCompletedEvent = ((IsListContainsInfoPathOrAspxItemCompletedEventHandler)(System.Delegate.Remove(this.IsListContainsInfoPathOrAspxItemCompletedEvent, value)));
            }
        }
        
        public event GetTermStoresCompletedEventHandler GetTermStoresCompleted {
            add {
                // Nothing checks for duplicates. Adding the same handler twice stores it twice, so
                // it runs twice per completion until it has been removed twice.
                this.GetTermStoresCompletedEvent = ((GetTermStoresCompletedEventHandler)(System.Delegate.Combine(this.GetTermStoresCompletedEvent, value)));
            }
            remove {
                // Remove returns a new delegate, so a copy of the list taken before this
                // assignment still contains the removed handler and will still call it if invoked.
                this.GetTermStoresCompletedEvent = ((GetTermStoresCompletedEventHandler)(System.Delegate.Remove(this.GetTermStoresCompletedEvent, value)));
            }
        }
        
        public event GetTermGroupsCompletedEventHandler GetTermGroupsCompleted {
            add {
                this.GetTermGroupsCompletedEvent = ((GetTermGroupsCompletedEventHandler)(System.Delegate.Combine(this.GetTermGroupsCompletedEvent, value)));
            }
            remove {
                this.GetTermGroupsCompletedEvent = ((GetTermGroupsCompletedEventHandler)(System.Delegate.Remove(this.GetTermGroupsCompletedEvent, value)));
            }
        }
        
        public event GetTermSetsCompletedEventHandler GetTermSetsCompleted {
            add {
                // Combine throws when its two delegates have different runtime types. Here the
                // field and value are both GetTermSetsCompletedEventHandler, so a type mismatch
                // cannot arise from this call.
                this.GetTermSetsCompletedEvent = ((GetTermSetsCompletedEventHandler)(System.Delegate.Combine(this.GetTermSetsCompletedEvent, value)));
            }
            remove {
                this.GetTermSetsCompletedEvent = ((GetTermSetsCompletedEventHandler)(System.Delegate.Remove(this.GetTermSetsCompletedEvent, value)));
            }
        }
        
        public event GetTermsFromTermSetCompletedEventHandler GetTermsFromTermSetCompleted {
            add {
                // Removal compares handlers by target object and method. A fresh delegate built
                // from the same method on the same object therefore removes a handler added
                // earlier through a different instance.
                this.GetTermsFromTermSetCompletedEvent = ((GetTermsFromTermSetCompletedEventHandler)(System.Delegate.Combine(this.GetTermsFromTermSetCompletedEvent, value)));
            }
            remove {
                this.GetTermsFromTermSetCompletedEvent = ((GetTermsFromTermSetCompletedEventHandler)(System.Delegate.Remove(this.GetTermsFromTermSetCompletedEvent, value)));
            }
        }
        
        public event GetTermsFromTermSetItemCompletedEventHandler GetTermsFromTermSetItemCompleted {
            add {
                this.GetTermsFromTermSetItemCompletedEvent = ((GetTermsFromTermSetItemCompletedEventHandler)(System.Delegate.Combine(this.GetTermsFromTermSetItemCompletedEvent, value)));
            }
            remove {
                this.GetTermsFromTermSetItemCompletedEvent = ((GetTermsFromTermSetItemCompletedEventHandler)(System.Delegate.Remove(this.GetTermsFromTermSetItemCompletedEvent, value)));
            }
        }
        
        /// <summary>
        /// From here on, each event repeats the same add and remove pair over its own field. No
        /// helper is shared, so a change to how subscription works has to be made in every pair.
        /// </summary>
        public event GetExternalContentTypesCompletedEventHandler GetExternalContentTypesCompleted {
            add {
                this.GetExternalContentTypesCompletedEvent = ((GetExternalContentTypesCompletedEventHandler)(System.Delegate.Combine(this.GetExternalContentTypesCompletedEvent, value)));
            }
            remove {
                this.GetExternalContentTypesCompletedEvent = ((GetExternalContentTypesCompletedEventHandler)(System.Delegate.Remove(this.GetExternalContentTypesCompletedEvent, value)));
            }
        }
        
        public event GetExternalItemsCompletedEventHandler GetExternalItemsCompleted {
            add {
                // A lambda subscribed here can be removed only by passing that same delegate, or
                // one with the same target and method. A second, separately written lambda with
                // identical body compares unequal and leaves the field unchanged.
                this.GetExternalItemsCompletedEvent = ((GetExternalItemsCompletedEventHandler)(System.Delegate.Combine(this.GetExternalItemsCompletedEvent, value)));
            }
            remove {
                this.GetExternalItemsCompletedEvent = ((GetExternalItemsCompletedEventHandler)(System.Delegate.Remove(this.GetExternalItemsCompletedEvent, value)));
            }
        }
        
        public event GetExternalContentTypeOperationsCompletedEventHandler GetExternalContentTypeOperationsCompleted {
            add {
                this.GetExternalContentTypeOperationsCompletedEvent = ((GetExternalContentTypeOperationsCompletedEventHandler)(System.Delegate.Combine(this.GetExternalContentTypeOperationsCompletedEvent, value)));
            }
            remove {
                // If value is multicast, for example [h1, h2], Remove takes out that sequence only
                // where it appears contiguously and in that order in the stored list. Otherwise
                // the field keeps all its handlers.
                this.GetExternalContentTypeOperationsCompletedEvent = ((GetExternalContentTypeOperationsCompletedEventHandler)(System.Delegate.Remove(this.GetExternalContentTypeOperationsCompletedEvent, value)));
            }
        }
        
        public event GetPortalListingGroupsCompletedEventHandler GetPortalListingGroupsCompleted {
            add {
                this.GetPortalListingGroupsCompletedEvent = ((GetPortalListingGroupsCompletedEventHandler)(System.Delegate.Combine(this.GetPortalListingGroupsCompletedEvent, value)));
            }
            remove {
                this.GetPortalListingGroupsCompletedEvent = ((GetPortalListingGroupsCompletedEventHandler)(System.Delegate.Remove(this.GetPortalListingGroupsCompletedEvent, value)));
            }
        }
        
        public event GetPortalListingIDsCompletedEventHandler GetPortalListingIDsCompleted {
            add {
                // If value is itself multicast, its handlers are appended in order. For example,
                // combining [h1] with [h3, h4] stores [h1, h3, h4].
                this.GetPortalListingIDsCompletedEvent = ((GetPortalListingIDsCompletedEventHandler)(System.Delegate.Combine(this.GetPortalListingIDsCompletedEvent, value)));
            }
            remove {
                this.GetPortalListingIDsCompletedEvent = ((GetPortalListingIDsCompletedEventHandler)(System.Delegate.Remove(this.GetPortalListingIDsCompletedEvent, value)));
            }
        }
        
        public event GetPortalListingsCompletedEventHandler GetPortalListingsCompleted {
            add {
                this.GetPortalListingsCompletedEvent = ((GetPortalListingsCompletedEventHandler)(System.Delegate.Combine(this.GetPortalListingsCompletedEvent, value)));
            }
            remove {
                this.GetPortalListingsCompletedEvent = ((GetPortalListingsCompletedEventHandler)(System.Delegate.Remove(this.GetPortalListingsCompletedEvent, value)));
            }
        }
        
        public event GetTermSetCollectionCompletedEventHandler GetTermSetCollectionCompleted {
            add {
                // The term-collection events from here follow the same accessor rules. Handlers
                // added to GetTermSetCollectionCompleted are kept only in
                // GetTermSetCollectionCompletedEvent.
                this.GetTermSetCollectionCompletedEvent = ((GetTermSetCollectionCompletedEventHandler)(System.Delegate.Combine(this.GetTermSetCollectionCompletedEvent, value)));
            }
            remove {
                this.GetTermSetCollectionCompletedEvent = ((GetTermSetCollectionCompletedEventHandler)(System.Delegate.Remove(this.GetTermSetCollectionCompletedEvent, value)));
            }
        }
        
        public event GetTermCollectionFromTermSetCompletedEventHandler GetTermCollectionFromTermSetCompleted {
            add {
                this.GetTermCollectionFromTermSetCompletedEvent = ((GetTermCollectionFromTermSetCompletedEventHandler)(System.Delegate.Combine(this.GetTermCollectionFromTermSetCompletedEvent, value)));
            }
            remove {
                this.GetTermCollectionFromTermSetCompletedEvent = ((GetTermCollectionFromTermSetCompletedEventHandler)(System.Delegate.Remove(this.GetTermCollectionFromTermSetCompletedEvent, value)));
            }
        }
        
        public event GetTermCollectionFromTermCompletedEventHandler GetTermCollectionFromTermCompleted {
            add {
                this.GetTermCollectionFromTermCompletedEvent = ((GetTermCollectionFromTermCompletedEventHandler)(System.Delegate.Combine(this.GetTermCollectionFromTermCompletedEvent, value)));
            }
            remove {
                this.GetTermCollectionFromTermCompletedEvent = ((GetTermCollectionFromTermCompletedEventHandler)(System.Delegate.Remove(this.GetTermCollectionFromTermCompletedEvent, value)));
            }
        }
        
        public event GetReferencedTaxonomyFullXmlCompletedEventHandler GetReferencedTaxonomyFullXmlCompleted {
            add {
                // The result of Combine replaces the field in one assignment. Until that
                // assignment the field still refers to the previous list, which is left intact.
                this.GetReferencedTaxonomyFullXmlCompletedEvent = ((GetReferencedTaxonomyFullXmlCompletedEventHandler)(System.Delegate.Combine(this.GetReferencedTaxonomyFullXmlCompletedEvent, value)));
            }
            remove {
                this.GetReferencedTaxonomyFullXmlCompletedEvent = ((GetReferencedTaxonomyFullXmlCompletedEventHandler)(System.Delegate.Remove(this.GetReferencedTaxonomyFullXmlCompletedEvent, value)));
            }
        }
        
        public event GetFilesCompletedEventHandler GetFilesCompleted {
            add {
                // The stored list keeps handlers in subscription order. When a multicast delegate
                // is invoked, a handler that throws stops every handler after it in that list from
                // running.
                this.GetFilesCompletedEvent = ((GetFilesCompletedEventHandler)(System.Delegate.Combine(this.GetFilesCompletedEvent, value)));
            }
            remove {
                this.GetFilesCompletedEvent = ((GetFilesCompletedEventHandler)(System.Delegate.Remove(this.GetFilesCompletedEvent, value)));
            }
        }
        
        public event StoragePointAvailableCompletedEventHandler StoragePointAvailableCompleted {
            add {
                // The StoragePoint-named events below each keep their own field. Adding a handler
                // to StoragePointAvailableCompleted never changes
                // GetStoragePointProfileConfigurationCompletedEvent or any other field.
                this.StoragePointAvailableCompletedEvent = ((StoragePointAvailableCompletedEventHandler)(System.Delegate.Combine(this.StoragePointAvailableCompletedEvent, value)));
            }
            remove {
                this.StoragePointAvailableCompletedEvent = ((StoragePointAvailableCompletedEventHandler)(System.Delegate.Remove(this.StoragePointAvailableCompletedEvent, value)));
            }
        }
        
        public event GetStoragePointProfileConfigurationCompletedEventHandler GetStoragePointProfileConfigurationCompleted {
            add {
                this.GetStoragePointProfileConfigurationCompletedEvent = ((GetStoragePointProfileConfigurationCompletedEventHandler)(System.Delegate.Combine(this.GetStoragePointProfileConfigurationCompletedEvent, value)));
            }
            remove {
                this.GetStoragePointProfileConfigurationCompletedEvent = ((GetStoragePointProfileConfigurationCompletedEventHandler)(System.Delegate.Remove(this.GetStoragePointProfileConfigurationCompletedEvent, value)));
            }
        }
        
        public event StoragePointProfileConfiguredCompletedEventHandler StoragePointProfileConfiguredCompleted {
            add {
                this.StoragePointProfileConfiguredCompletedEvent = ((StoragePointProfileConfiguredCompletedEventHandler)(System.Delegate.Combine(this.StoragePointProfileConfiguredCompletedEvent, value)));
            }
            remove {
                this.StoragePointProfileConfiguredCompletedEvent = ((StoragePointProfileConfiguredCompletedEventHandler)(System.Delegate.Remove(this.StoragePointProfileConfiguredCompletedEvent, value)));
            }
        }
        
        public event ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler ConfigureStoragePointFileShareEndpointAndProfileCompleted {
            add {
                // The generic Combine overload is not used here. The explicit cast from Delegate
                // back to ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler is
                // what lets the result be stored in the typed field.
                this.ConfigureStoragePointFileShareEndpointAndProfileCompletedEvent = ((ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler)(System.Delegate.Combine(this.ConfigureStoragePointFileShareEndpointAndProfileCompletedEvent, value)));
            }
            remove {
                this.ConfigureStoragePointFileShareEndpointAndProfileCompletedEvent = ((ConfigureStoragePointFileShareEndpointAndProfileCompletedEventHandler)(System.Delegate.Remove(this.ConfigureStoragePointFileShareEndpointAndProfileCompletedEvent, value)));
            }
        }
        
        public event CatalogDocumentToStoragePointFileShareEndpointCompletedEventHandler CatalogDocumentToStoragePointFileShareEndpointCompleted {
            add {
                this.CatalogDocumentToStoragePointFileShareEndpointCompletedEvent = ((CatalogDocumentToStoragePointFileShareEndpointCompletedEventHandler)(System.Delegate.Combine(this.CatalogDocumentToStoragePointFileShareEndpointCompletedEvent, value)));
            }
            remove {
                this.CatalogDocumentToStoragePointFileShareEndpointCompletedEvent = ((CatalogDocumentToStoragePointFileShareEndpointCompletedEventHandler)(System.Delegate.Remove(this.CatalogDocumentToStoragePointFileShareEndpointCompletedEvent, value)));
            }
        }
        
        public event AddListItemChunkedCompletedEventHandler AddListItemChunkedCompleted {
            add {
                // The three chunked-operation events at the end use the same add logic. A handler
                // added for AddListItemChunkedCompleted is appended after any handlers already
                // present.
                this.AddListItemChunkedCompletedEvent = ((AddListItemChunkedCompletedEventHandler)(System.Delegate.Combine(this.AddListItemChunkedCompletedEvent, value)));
            }
            remove {
                this.AddListItemChunkedCompletedEvent = ((AddListItemChunkedCompletedEventHandler)(System.Delegate.Remove(this.AddListItemChunkedCompletedEvent, value)));
            }
        }
        
        public event UpdateListItemChunkedCompletedEventHandler UpdateListItemChunkedCompleted {
            add {
                this.UpdateListItemChunkedCompletedEvent = ((UpdateListItemChunkedCompletedEventHandler)(System.Delegate.Combine(this.UpdateListItemChunkedCompletedEvent, value)));
            }
            remove {
                // As in every remove accessor here, removing a handler that was never added raises
                // no error. The field is simply reassigned to the same list.
                this.UpdateListItemChunkedCompletedEvent = ((UpdateListItemChunkedCompletedEventHandler)(System.Delegate.Remove(this.UpdateListItemChunkedCompletedEvent, value)));
            }
        }
        
        public event AddDocumentChunkedCompletedEventHandler AddDocumentChunkedCompleted {
            add {
                this.AddDocumentChunkedCompletedEvent = ((AddDocumentChunkedCompletedEventHandler)(System.Delegate.Combine(this.AddDocumentChunkedCompletedEvent, value)));
            }
            remove {
                // After the last handler is removed, AddDocumentChunkedCompletedEvent is null
                // again. That is the same state as before any subscription.
                this.AddDocumentChunkedCompletedEvent = ((AddDocumentChunkedCompletedEventHandler)(System.Delegate.Remove(this.AddDocumentChunkedCompletedEvent, value)));
            }
        }
    }
}
