/*
 * Exposes the completion events for the web service proxy's asynchronous calls, one event per
 * service operation, each with its own add and remove accessors. Every accessor keeps the delegate
 * field it reads first up to date without taking a lock. It takes a snapshot of the field, builds
 * a new combined or reduced delegate from that snapshot, and installs it with
 * Interlocked.CompareExchange only if the field still holds the snapshot; otherwise it retries.
 * Delegates are immutable, so each change produces a new instance, and subscribers on different
 * threads can attach and detach at once without losing each other's handlers. No accessor depends
 * on another or on any call order.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    public partial class MLSPExtensionsWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <summary>
        /// Completion event for the DeleteRoleAssignment call. Its handler list is kept in DeleteRoleAssignmentCompletedEvent and
        /// is updated through the compare-and-swap loops below.
        /// </summary>
        public event DeleteRoleAssignmentCompletedEventHandler DeleteRoleAssignmentCompleted {
            // Adding never changes the current delegate. Delegate.Combine returns a new instance,
            // so a reader that already fetched DeleteRoleAssignmentCompletedEvent keeps the list it saw.
            add {
                // CompareExchange compares against this snapshot, taken before the loop. Later
                // passes use the value CompareExchange returned rather than reading DeleteRoleAssignmentCompletedEvent again.
                DeleteRoleAssignmentCompletedEventHandler inHandler = this.DeleteRoleAssignmentCompletedEvent;
                DeleteRoleAssignmentCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Example: DeleteRoleAssignmentCompletedEvent holds [h1] and value is h2, so Combine yields [h1, h2]. With DeleteRoleAssignmentCompletedEvent
                    // still [h1], the exchange stores the new list and returns [h1], which ends
                    // the loop.
                    DeleteRoleAssignmentCompletedEventHandler newHandler = ((DeleteRoleAssignmentCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // Race trace: thread X takes the snapshot [h1], then thread Y installs [h1,
                    // h3] first. X's exchange finds [h1, h3], stores nothing and returns it, so X
                    // loops, recombines to [h1, h3, h2] and retries.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteRoleAssignmentCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            // Removal uses the same snapshot-and-exchange loop, with Delegate.Remove producing a
            // shorter list instead of a longer one.
            remove {
                DeleteRoleAssignmentCompletedEventHandler inHandler = this.DeleteRoleAssignmentCompletedEvent;
                DeleteRoleAssignmentCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Delegate.Remove drops the last occurrence of value: [h1, h2, h1] minus h1
                    // gives [h1, h2]. A handler added twice must therefore be removed twice.
                    DeleteRoleAssignmentCompletedEventHandler newHandler = ((DeleteRoleAssignmentCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteRoleAssignmentCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteRole, backed by DeleteRoleCompletedEvent. Each event uses a field of its own, so
        /// updates here never contend with the other events.
        /// </summary>
        public event DeleteRoleCompletedEventHandler DeleteRoleCompleted {
            // Any thread may call this. No lock is taken, so it never blocks, though under
            // contention it may loop several times.
            add {
                DeleteRoleCompletedEventHandler inHandler = this.DeleteRoleCompletedEvent;
                DeleteRoleCompletedEventHandler outHandler;
                do {
                    // outHandler is refreshed at the top of each pass, so the exchange always
                    // compares against the value Combine was built from.
                    outHandler = inHandler;
                    // When DeleteRoleCompletedEvent is null, Combine returns value itself, so the first subscriber
                    // becomes the whole list.
                    DeleteRoleCompletedEventHandler newHandler = ((DeleteRoleCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteRoleCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                DeleteRoleCompletedEventHandler inHandler = this.DeleteRoleCompletedEvent;
                DeleteRoleCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing a handler that was never added leaves the list unchanged. Remove
                    // returns its source, the exchange stores the same instance, and the loop ends
                    // without error.
                    DeleteRoleCompletedEventHandler newHandler = ((DeleteRoleCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // If another thread changed DeleteRoleCompletedEvent since the snapshot, the exchange returns that
                    // newer value and Remove is redone against it, so a concurrent add is not
                    // undone.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteRoleCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteGroup, with its handlers stored in DeleteGroupCompletedEvent.
        /// </summary>
        public event DeleteGroupCompletedEventHandler DeleteGroupCompleted {
            add {
                DeleteGroupCompletedEventHandler inHandler = this.DeleteGroupCompletedEvent;
                DeleteGroupCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Adding the same handler twice makes it appear twice: [h1] plus h1 becomes
                    // [h1, h1], so it runs twice each time the list is invoked.
                    DeleteGroupCompletedEventHandler newHandler = ((DeleteGroupCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // A failed exchange here always means another thread's exchange on DeleteGroupCompletedEvent
                    // succeeded, so the threads as a whole keep making progress.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteGroupCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                DeleteGroupCompletedEventHandler inHandler = this.DeleteGroupCompletedEvent;
                DeleteGroupCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing the only handler yields null. [h1] minus h1 leaves DeleteGroupCompletedEvent null, the
                    // same state as having no subscriber.
                    DeleteGroupCompletedEventHandler newHandler = ((DeleteGroupCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteGroupCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteContentTypes, kept in DeleteContentTypesCompletedEvent.
        /// </summary>
        public event DeleteContentTypesCompletedEventHandler DeleteContentTypesCompleted {
            add {
                DeleteContentTypesCompletedEventHandler inHandler = this.DeleteContentTypesCompletedEvent;
                DeleteContentTypesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // The cast is needed because Combine is declared to return Delegate. Both
                    // operands have this handler type, so the result has it too, or is null.
                    DeleteContentTypesCompletedEventHandler newHandler = ((DeleteContentTypesCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // Handlers keep their subscription order. Adding h1 then h2 gives [h1, h2],
                    // and a later h3 goes to the end.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteContentTypesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                DeleteContentTypesCompletedEventHandler inHandler = this.DeleteContentTypesCompletedEvent;
                DeleteContentTypesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing null changes nothing. Remove returns the source list, and the
                    // exchange writes the same value back.
                    DeleteContentTypesCompletedEventHandler newHandler = ((DeleteContentTypesCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteContentTypesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for AddWebParts, with its handlers in AddWebPartsCompletedEvent.
        /// </summary>
        public event AddWebPartsCompletedEventHandler AddWebPartsCompleted {
            add {
                AddWebPartsCompletedEventHandler inHandler = this.AddWebPartsCompletedEvent;
                AddWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Adding a null value has no effect. Combine of [h1] and null returns [h1], so
                    // the exchange leaves AddWebPartsCompletedEvent as it was.
                    AddWebPartsCompletedEventHandler newHandler = ((AddWebPartsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // CompareExchange writes AddWebPartsCompletedEvent only when AddWebPartsCompletedEvent still equals outHandler, and always
                    // returns what it found. That returned value becomes the next snapshot.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                AddWebPartsCompletedEventHandler inHandler = this.AddWebPartsCompletedEvent;
                AddWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // A multicast value is removed only when its whole list appears as a
                    // contiguous run. [a, b, c] minus [a, b] gives [c], but [a, b, c] minus [a, c]
                    // leaves all three.
                    AddWebPartsCompletedEventHandler newHandler = ((AddWebPartsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteWebPart, stored in DeleteWebPartCompletedEvent.
        /// </summary>
        public event DeleteWebPartCompletedEventHandler DeleteWebPartCompleted {
            // Concurrent add and remove: one thread adds h2 while another removes h1 from [h1].
            // Whichever exchange loses retries on the winner's result, and the list ends as [h2]
            // either way.
            add {
                DeleteWebPartCompletedEventHandler inHandler = this.DeleteWebPartCompletedEvent;
                DeleteWebPartCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    DeleteWebPartCompletedEventHandler newHandler = ((DeleteWebPartCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteWebPartCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            // Detaching while another thread invokes the list does not alter the delegate that
            // thread already holds. The change shows only in later reads of DeleteWebPartCompletedEvent.
            remove {
                DeleteWebPartCompletedEventHandler inHandler = this.DeleteWebPartCompletedEvent;
                DeleteWebPartCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    DeleteWebPartCompletedEventHandler newHandler = ((DeleteWebPartCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteWebPartCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteWebParts, kept in DeleteWebPartsCompletedEvent.
        /// </summary>
        public event DeleteWebPartsCompletedEventHandler DeleteWebPartsCompleted {
            add {
                DeleteWebPartsCompletedEventHandler inHandler = this.DeleteWebPartsCompletedEvent;
                DeleteWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Example with three subscribers: DeleteWebPartsCompletedEvent is [h1, h2] and value is h3, so
                    // newHandler is [h1, h2, h3] while outHandler still refers to the two-item
                    // list.
                    DeleteWebPartsCompletedEventHandler newHandler = ((DeleteWebPartsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // If DeleteWebPartsCompletedEvent still refers to the two-item list, it becomes the three-item one.
                    // Otherwise nothing is written and the newer list comes back for another pass.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                DeleteWebPartsCompletedEventHandler inHandler = this.DeleteWebPartsCompletedEvent;
                DeleteWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Two threads removing different handlers from [h1, h2] both succeed in turn.
                    // The second retries on [h2] or [h1], and DeleteWebPartsCompletedEvent ends up null.
                    DeleteWebPartsCompletedEventHandler newHandler = ((DeleteWebPartsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for CloseWebParts. Subscriptions build up in CloseWebPartsCompletedEvent until they are removed,
        /// and nothing here limits how many there are.
        /// </summary>
        public event CloseWebPartsCompletedEventHandler CloseWebPartsCompleted {
            add {
                CloseWebPartsCompletedEventHandler inHandler = this.CloseWebPartsCompletedEvent;
                CloseWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    CloseWebPartsCompletedEventHandler newHandler = ((CloseWebPartsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // The loop condition compares the exchange's return value with the snapshot.
                    // Equality signals that the new list was installed.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.CloseWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                CloseWebPartsCompletedEventHandler inHandler = this.CloseWebPartsCompletedEvent;
                CloseWebPartsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Two threads removing the same handler from [h1, h1]: the first leaves [h1],
                    // and the second retries on that and leaves null.
                    CloseWebPartsCompletedEventHandler newHandler = ((CloseWebPartsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.CloseWebPartsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for UpdateListItemStatus, backed by UpdateListItemStatusCompletedEvent.
        /// </summary>
        public event UpdateListItemStatusCompletedEventHandler UpdateListItemStatusCompleted {
            // Contention never makes this fail. The loop retries until UpdateListItemStatusCompletedEvent has been updated from a
            // current snapshot.
            add {
                UpdateListItemStatusCompletedEventHandler inHandler = this.UpdateListItemStatusCompletedEvent;
                UpdateListItemStatusCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Combine leaves both inputs untouched, so outHandler is still a valid value
                    // to compare against after newHandler is built.
                    UpdateListItemStatusCompletedEventHandler newHandler = ((UpdateListItemStatusCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateListItemStatusCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                UpdateListItemStatusCompletedEventHandler inHandler = this.UpdateListItemStatusCompletedEvent;
                UpdateListItemStatusCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing h2 from [h1, h2, h3] gives [h1, h3], and the remaining handlers
                    // keep their order.
                    UpdateListItemStatusCompletedEventHandler newHandler = ((UpdateListItemStatusCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateListItemStatusCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for SetWelcomePage, stored in SetWelcomePageCompletedEvent.
        /// </summary>
        public event SetWelcomePageCompletedEventHandler SetWelcomePageCompleted {
            add {
                // Reading SetWelcomePageCompletedEvent once before the loop is enough. A stale read costs only one extra
                // pass, because CompareExchange reports the current value.
                SetWelcomePageCompletedEventHandler inHandler = this.SetWelcomePageCompletedEvent;
                SetWelcomePageCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    SetWelcomePageCompletedEventHandler newHandler = ((SetWelcomePageCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetWelcomePageCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                SetWelcomePageCompletedEventHandler inHandler = this.SetWelcomePageCompletedEvent;
                SetWelcomePageCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // When value is the multicast [h1, h2] and SetWelcomePageCompletedEvent is [h1, h2, h1, h2], the last
                    // matching run is removed, leaving [h1, h2].
                    SetWelcomePageCompletedEventHandler newHandler = ((SetWelcomePageCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetWelcomePageCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for SetMasterPage, kept in SetMasterPageCompletedEvent.
        /// </summary>
        public event SetMasterPageCompletedEventHandler SetMasterPageCompleted {
            add {
                SetMasterPageCompletedEventHandler inHandler = this.SetMasterPageCompletedEvent;
                SetMasterPageCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // When no other thread touches SetMasterPageCompletedEvent, one pass is enough. Each extra pass happens
                    // only because another thread's exchange on SetMasterPageCompletedEvent succeeded in between.
                    SetMasterPageCompletedEventHandler newHandler = ((SetMasterPageCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetMasterPageCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                SetMasterPageCompletedEventHandler inHandler = this.SetMasterPageCompletedEvent;
                SetMasterPageCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // If SetMasterPageCompletedEvent is null, Remove returns null, the exchange writes null back, and the
                    // loop ends after one pass.
                    SetMasterPageCompletedEventHandler newHandler = ((SetMasterPageCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetMasterPageCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for CorrectDefaultPageVersions, with its handlers in CorrectDefaultPageVersionsCompletedEvent.
        /// </summary>
        public event CorrectDefaultPageVersionsCompletedEventHandler CorrectDefaultPageVersionsCompleted {
            add {
                CorrectDefaultPageVersionsCompletedEventHandler inHandler = this.CorrectDefaultPageVersionsCompletedEvent;
                CorrectDefaultPageVersionsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Example starting empty: CorrectDefaultPageVersionsCompletedEvent is null and value is h1, so newHandler is h1. A
                    // second add of h2 then yields [h1, h2].
                    CorrectDefaultPageVersionsCompletedEventHandler newHandler = ((CorrectDefaultPageVersionsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.CorrectDefaultPageVersionsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                CorrectDefaultPageVersionsCompletedEventHandler inHandler = this.CorrectDefaultPageVersionsCompletedEvent;
                CorrectDefaultPageVersionsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removal trace: CorrectDefaultPageVersionsCompletedEvent is [h1, h2] and value is h2, so newHandler is [h1]. If CorrectDefaultPageVersionsCompletedEvent
                    // is unchanged, the exchange returns [h1, h2] and the loop exits.
                    CorrectDefaultPageVersionsCompletedEventHandler newHandler = ((CorrectDefaultPageVersionsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.CorrectDefaultPageVersionsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for ValidateUserInfo, stored in ValidateUserInfoCompletedEvent.
        /// </summary>
        public event ValidateUserInfoCompletedEventHandler ValidateUserInfoCompleted {
            add {
                ValidateUserInfoCompletedEventHandler inHandler = this.ValidateUserInfoCompletedEvent;
                ValidateUserInfoCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Adding a multicast value appends its whole list: [h1] plus [h2, h3] gives
                    // [h1, h2, h3].
                    ValidateUserInfoCompletedEventHandler newHandler = ((ValidateUserInfoCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.ValidateUserInfoCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                ValidateUserInfoCompletedEventHandler inHandler = this.ValidateUserInfoCompletedEvent;
                ValidateUserInfoCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    ValidateUserInfoCompletedEventHandler newHandler = ((ValidateUserInfoCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // A failed exchange leaves ValidateUserInfoCompletedEvent untouched, so other threads never see a partial
                    // removal.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.ValidateUserInfoCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for GetWebApplications, kept in GetWebApplicationsCompletedEvent.
        /// </summary>
        public event GetWebApplicationsCompletedEventHandler GetWebApplicationsCompleted {
            add {
                GetWebApplicationsCompletedEventHandler inHandler = this.GetWebApplicationsCompletedEvent;
                GetWebApplicationsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Each successful pass replaces GetWebApplicationsCompletedEvent with a new delegate, and the previous
                    // instance is not modified.
                    GetWebApplicationsCompletedEventHandler newHandler = ((GetWebApplicationsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetWebApplicationsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                GetWebApplicationsCompletedEventHandler inHandler = this.GetWebApplicationsCompletedEvent;
                GetWebApplicationsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Remove matches by delegate equality, so a new delegate over the same method
                    // and target counts as equal and is still found and removed.
                    GetWebApplicationsCompletedEventHandler newHandler = ((GetWebApplicationsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetWebApplicationsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for GetLanguagesAndWebTemplates, backed by GetLanguagesAndWebTemplatesCompletedEvent.
        /// </summary>
        public event GetLanguagesAndWebTemplatesCompletedEventHandler GetLanguagesAndWebTemplatesCompleted {
            add {
                GetLanguagesAndWebTemplatesCompletedEventHandler inHandler = this.GetLanguagesAndWebTemplatesCompletedEvent;
                GetLanguagesAndWebTemplatesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Combine is pure, so repeating it on a retry is harmless. Only the exchange
                    // has any effect on GetLanguagesAndWebTemplatesCompletedEvent.
                    GetLanguagesAndWebTemplatesCompletedEventHandler newHandler = ((GetLanguagesAndWebTemplatesCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetLanguagesAndWebTemplatesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                GetLanguagesAndWebTemplatesCompletedEventHandler inHandler = this.GetLanguagesAndWebTemplatesCompletedEvent;
                GetLanguagesAndWebTemplatesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Remove compares method and target, so a handler built over a different
                    // target object than the one added finds no match and GetLanguagesAndWebTemplatesCompletedEvent stays the same.
                    GetLanguagesAndWebTemplatesCompletedEventHandler newHandler = ((GetLanguagesAndWebTemplatesCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetLanguagesAndWebTemplatesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for GetSiteQuotaTemplates, stored in GetSiteQuotaTemplatesCompletedEvent.
        /// </summary>
        public event GetSiteQuotaTemplatesCompletedEventHandler GetSiteQuotaTemplatesCompleted {
            add {
                GetSiteQuotaTemplatesCompletedEventHandler inHandler = this.GetSiteQuotaTemplatesCompletedEvent;
                GetSiteQuotaTemplatesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // With GetSiteQuotaTemplatesCompletedEvent as [h1, h2, h3] and value as h4, newHandler becomes [h1, h2, h3,
                    // h4].
                    GetSiteQuotaTemplatesCompletedEventHandler newHandler = ((GetSiteQuotaTemplatesCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    // Only the reference in GetSiteQuotaTemplatesCompletedEvent changes, so readers see either the old list or the
                    // new list in full, never a mix.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetSiteQuotaTemplatesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                GetSiteQuotaTemplatesCompletedEventHandler inHandler = this.GetSiteQuotaTemplatesCompletedEvent;
                GetSiteQuotaTemplatesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing a handler that is not in the list, such as [h1] minus h2, returns
                    // [h1], and the field is left as it was.
                    GetSiteQuotaTemplatesCompletedEventHandler newHandler = ((GetSiteQuotaTemplatesCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetSiteQuotaTemplatesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for AddSiteCollection, kept in AddSiteCollectionCompletedEvent.
        /// </summary>
        public event AddSiteCollectionCompletedEventHandler AddSiteCollectionCompleted {
            add {
                AddSiteCollectionCompletedEventHandler inHandler = this.AddSiteCollectionCompletedEvent;
                AddSiteCollectionCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Adding is not idempotent. Calling this twice with h1 leaves [h1, h1], and
                    // clearing AddSiteCollectionCompletedEvent would then take two removals.
                    AddSiteCollectionCompletedEventHandler newHandler = ((AddSiteCollectionCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddSiteCollectionCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                AddSiteCollectionCompletedEventHandler inHandler = this.AddSiteCollectionCompletedEvent;
                AddSiteCollectionCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    AddSiteCollectionCompletedEventHandler newHandler = ((AddSiteCollectionCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // The exchange returns the value AddSiteCollectionCompletedEvent had. When that value is the snapshot,
                    // newHandler is now stored and the loop exits.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddSiteCollectionCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for UpdateSiteCollectionSettings. UpdateSiteCollectionSettingsCompletedEvent is reached through this, so each
        /// proxy instance keeps its own handler list.
        /// </summary>
        public event UpdateSiteCollectionSettingsCompletedEventHandler UpdateSiteCollectionSettingsCompleted {
            add {
                UpdateSiteCollectionSettingsCompletedEventHandler inHandler = this.UpdateSiteCollectionSettingsCompletedEvent;
                UpdateSiteCollectionSettingsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Combine builds newHandler from outHandler rather than from UpdateSiteCollectionSettingsCompletedEvent. A value
                    // written to UpdateSiteCollectionSettingsCompletedEvent meanwhile is then caught by the exchange instead of being
                    // overwritten.
                    UpdateSiteCollectionSettingsCompletedEventHandler newHandler = ((UpdateSiteCollectionSettingsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateSiteCollectionSettingsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                UpdateSiteCollectionSettingsCompletedEventHandler inHandler = this.UpdateSiteCollectionSettingsCompletedEvent;
                UpdateSiteCollectionSettingsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removal from [h1, h2] while another thread adds h3: the exchange returns
                    // [h1, h2, h3], and the retry removes from that, giving [h1, h3] for value h2.
                    UpdateSiteCollectionSettingsCompletedEventHandler newHandler = ((UpdateSiteCollectionSettingsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateSiteCollectionSettingsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for DeleteSiteCollection, with its handlers in DeleteSiteCollectionCompletedEvent.
        /// </summary>
        public event DeleteSiteCollectionCompletedEventHandler DeleteSiteCollectionCompleted {
            add {
                DeleteSiteCollectionCompletedEventHandler inHandler = this.DeleteSiteCollectionCompletedEvent;
                DeleteSiteCollectionCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // value is typed as DeleteSiteCollectionCompletedEventHandler, so Combine
                    // never receives mismatched delegate types here.
                    DeleteSiteCollectionCompletedEventHandler newHandler = ((DeleteSiteCollectionCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteSiteCollectionCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                DeleteSiteCollectionCompletedEventHandler inHandler = this.DeleteSiteCollectionCompletedEvent;
                DeleteSiteCollectionCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    DeleteSiteCollectionCompletedEventHandler newHandler = ((DeleteSiteCollectionCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // Adding h1, then h2, then removing h1 leaves DeleteSiteCollectionCompletedEvent as [h2]. Removing h1 again
                    // finds no match and leaves [h2].
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.DeleteSiteCollectionCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for AddDocumentTemplatetoContentType, stored in AddDocumentTemplatetoContentTypeCompletedEvent.
        /// </summary>
        public event AddDocumentTemplatetoContentTypeCompletedEventHandler AddDocumentTemplatetoContentTypeCompleted {
            add {
                AddDocumentTemplatetoContentTypeCompletedEventHandler inHandler = this.AddDocumentTemplatetoContentTypeCompletedEvent;
                AddDocumentTemplatetoContentTypeCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // A new list is built on every pass, even a retry, so AddDocumentTemplatetoContentTypeCompletedEvent only ever receives a
                    // list built from its latest value.
                    AddDocumentTemplatetoContentTypeCompletedEventHandler newHandler = ((AddDocumentTemplatetoContentTypeCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddDocumentTemplatetoContentTypeCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                AddDocumentTemplatetoContentTypeCompletedEventHandler inHandler = this.AddDocumentTemplatetoContentTypeCompletedEvent;
                AddDocumentTemplatetoContentTypeCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing [h2, h3] from [h1, h2, h3] leaves h1 alone, returned as a
                    // single-target delegate.
                    AddDocumentTemplatetoContentTypeCompletedEventHandler newHandler = ((AddDocumentTemplatetoContentTypeCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddDocumentTemplatetoContentTypeCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for UpdateWebNavigationStructure, kept in UpdateWebNavigationStructureCompletedEvent.
        /// </summary>
        public event UpdateWebNavigationStructureCompletedEventHandler UpdateWebNavigationStructureCompleted {
            add {
                UpdateWebNavigationStructureCompletedEventHandler inHandler = this.UpdateWebNavigationStructureCompletedEvent;
                UpdateWebNavigationStructureCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // If UpdateWebNavigationStructureCompletedEvent is null, outHandler is null and newHandler is just value.
                    UpdateWebNavigationStructureCompletedEventHandler newHandler = ((UpdateWebNavigationStructureCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateWebNavigationStructureCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                UpdateWebNavigationStructureCompletedEventHandler inHandler = this.UpdateWebNavigationStructureCompletedEvent;
                UpdateWebNavigationStructureCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    UpdateWebNavigationStructureCompletedEventHandler newHandler = ((UpdateWebNavigationStructureCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // The loop stops once the exchange reports the snapshot, so UpdateWebNavigationStructureCompletedEvent holds Remove's
                    // result computed from the latest list.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.UpdateWebNavigationStructureCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for SetDocumentParsing, backed by SetDocumentParsingCompletedEvent.
        /// </summary>
        public event SetDocumentParsingCompletedEventHandler SetDocumentParsingCompleted {
            add {
                SetDocumentParsingCompletedEventHandler inHandler = this.SetDocumentParsingCompletedEvent;
                SetDocumentParsingCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Three threads adding at once to an empty SetDocumentParsingCompletedEvent end with all three handlers, in
                    // the order their exchanges succeed.
                    SetDocumentParsingCompletedEventHandler newHandler = ((SetDocumentParsingCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetDocumentParsingCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                SetDocumentParsingCompletedEventHandler inHandler = this.SetDocumentParsingCompletedEvent;
                SetDocumentParsingCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Remove never throws for a missing handler, so detaching twice is allowed and
                    // the second call does nothing.
                    SetDocumentParsingCompletedEventHandler newHandler = ((SetDocumentParsingCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetDocumentParsingCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for ModifyWebNavigationSettings, stored in ModifyWebNavigationSettingsCompletedEvent.
        /// </summary>
        public event ModifyWebNavigationSettingsCompletedEventHandler ModifyWebNavigationSettingsCompleted {
            add {
                ModifyWebNavigationSettingsCompletedEventHandler inHandler = this.ModifyWebNavigationSettingsCompletedEvent;
                ModifyWebNavigationSettingsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // newHandler is local to each pass, and one left over from a failed exchange
                    // is simply dropped.
                    ModifyWebNavigationSettingsCompletedEventHandler newHandler = ((ModifyWebNavigationSettingsCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.ModifyWebNavigationSettingsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                ModifyWebNavigationSettingsCompletedEventHandler inHandler = this.ModifyWebNavigationSettingsCompletedEvent;
                ModifyWebNavigationSettingsCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    ModifyWebNavigationSettingsCompletedEventHandler newHandler = ((ModifyWebNavigationSettingsCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // Example: ModifyWebNavigationSettingsCompletedEvent is [h1] and h1 is being removed while another thread adds h2. If
                    // the add wins, ModifyWebNavigationSettingsCompletedEvent becomes [h1, h2] and the retry yields [h2].
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.ModifyWebNavigationSettingsCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for GetUserProfiles, kept in GetUserProfilesCompletedEvent.
        /// </summary>
        public event GetUserProfilesCompletedEventHandler GetUserProfilesCompleted {
            add {
                GetUserProfilesCompletedEventHandler inHandler = this.GetUserProfilesCompletedEvent;
                GetUserProfilesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // No lock is held while Combine runs, so a slow Combine over a long list only
                    // widens the window in which a retry can occur.
                    GetUserProfilesCompletedEventHandler newHandler = ((GetUserProfilesCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserProfilesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                GetUserProfilesCompletedEventHandler inHandler = this.GetUserProfilesCompletedEvent;
                GetUserProfilesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // With GetUserProfilesCompletedEvent as [h1, h2, h1, h2] and value as h2, Remove takes the final h2,
                    // leaving [h1, h2, h1].
                    GetUserProfilesCompletedEventHandler newHandler = ((GetUserProfilesCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserProfilesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for GetAudiences, with its handlers in GetAudiencesCompletedEvent.
        /// </summary>
        public event GetAudiencesCompletedEventHandler GetAudiencesCompleted {
            add {
                GetAudiencesCompletedEventHandler inHandler = this.GetAudiencesCompletedEvent;
                GetAudiencesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // When several threads subscribe at once, each loop retries on the others'
                    // results, so GetAudiencesCompletedEvent ends up holding every handler.
                    GetAudiencesCompletedEventHandler newHandler = ((GetAudiencesCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetAudiencesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                GetAudiencesCompletedEventHandler inHandler = this.GetAudiencesCompletedEvent;
                GetAudiencesCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Removing the whole list, with GetAudiencesCompletedEvent as [h1, h2] and value as [h1, h2], yields
                    // null.
                    GetAudiencesCompletedEventHandler newHandler = ((GetAudiencesCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.GetAudiencesCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for SetUserProfile, stored in SetUserProfileCompletedEvent.
        /// </summary>
        public event SetUserProfileCompletedEventHandler SetUserProfileCompleted {
            add {
                SetUserProfileCompletedEventHandler inHandler = this.SetUserProfileCompletedEvent;
                SetUserProfileCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // value and SetUserProfileCompletedEvent share one delegate type, so the combined list can be cast back
                    // without failure.
                    SetUserProfileCompletedEventHandler newHandler = ((SetUserProfileCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetUserProfileCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                SetUserProfileCompletedEventHandler inHandler = this.SetUserProfileCompletedEvent;
                SetUserProfileCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // After a removal, a delegate another thread already read from SetUserProfileCompletedEvent still
                    // carries the removed handler. Only later reads see the shorter list.
                    SetUserProfileCompletedEventHandler newHandler = ((SetUserProfileCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.SetUserProfileCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }

        /// <summary>
        /// Completion event for AddOrUpdateAudience, kept in AddOrUpdateAudienceCompletedEvent.
        /// </summary>
        public event AddOrUpdateAudienceCompletedEventHandler AddOrUpdateAudienceCompleted {
            add {
                AddOrUpdateAudienceCompletedEventHandler inHandler = this.AddOrUpdateAudienceCompletedEvent;
                AddOrUpdateAudienceCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    // Edge case: with AddOrUpdateAudienceCompletedEvent null and value null, Combine returns null, the exchange
                    // writes null over null, and the loop ends.
                    AddOrUpdateAudienceCompletedEventHandler newHandler = ((AddOrUpdateAudienceCompletedEventHandler)(System.Delegate.Combine(outHandler, value)));
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddOrUpdateAudienceCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
            remove {
                AddOrUpdateAudienceCompletedEventHandler inHandler = this.AddOrUpdateAudienceCompletedEvent;
                AddOrUpdateAudienceCompletedEventHandler outHandler;
                do {
                    outHandler = inHandler;
                    AddOrUpdateAudienceCompletedEventHandler newHandler = ((AddOrUpdateAudienceCompletedEventHandler)(System.Delegate.Remove(outHandler, value)));
                    // Last removal: [h1] minus h1 returns null and the exchange restores the state
                    // with no subscriber, so a later add starts a new list.
                    inHandler = System.Threading.Interlocked.CompareExchange(ref this.AddOrUpdateAudienceCompletedEvent, newHandler, outHandler);
                }
                while ((inHandler != outHandler));
            }
        }
    }
}
