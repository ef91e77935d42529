/*
 * Lets callers subscribe and unsubscribe handlers on the SOAP client's completion events without
 * taking a lock. Each event has its own field, eo through fo, and only that event's two accessors
 * ever change it. Every accessor runs the same loop: take a snapshot of the field, build a new
 * immutable delegate with Delegate.Combine or Delegate.Remove, and publish it with
 * Interlocked.CompareExchange, retrying if another thread changed the field in between. Handlers
 * may be added and removed at any time, in any order, from any thread.
 */
namespace Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    public partial class MLSPExtensionsWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// UpdateDocumentChunkedCompleted uses explicit add and remove accessors over the field eo
        /// instead of a field-like event, so every subscription change goes through the
        /// compare-and-swap loops below and no lock is taken.
        /// </summary>
        public event UpdateDocumentChunkedCompletedEventHandler UpdateDocumentChunkedCompleted {
            add {
                UpdateDocumentChunkedCompletedEventHandler handler;
                // The first read of eo needs no synchronization; if it is stale, the
                // CompareExchange below notices and the loop retries with the value it returns.
                handler = this.eo;
                UpdateDocumentChunkedCompletedEventHandler handler2;
                // A do-while is used because at least one swap attempt must always run; the loop
                // exits only after an attempt finds its snapshot still in eo.
                do {
                    handler2 = handler;
                    // Delegates are immutable, so Combine builds a new invocation list and never
                    // alters the one in eo. Example: eo null and value h1 gives Combine(null, h1)
                    // = h1; eo holding h1 and value h2 gives a new list h1, h2.
                    UpdateDocumentChunkedCompletedEventHandler newHandler = ((UpdateDocumentChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // CompareExchange writes newHandler into eo only if eo still holds handler2,
                    // and always returns what eo held just before; a returned value equal to the
                    // snapshot means the write happened.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eo, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                UpdateDocumentChunkedCompletedEventHandler handler;
                handler = this.eo;
                UpdateDocumentChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove takes out the last occurrence of value's invocation list. Example: eo
                    // holding h1, h2, h1 and value h1 gives h1, h2; if value is not present, the
                    // same list comes back and the swap writes it unchanged.
                    UpdateDocumentChunkedCompletedEventHandler newHandler = ((UpdateDocumentChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // If the removal leaves no handlers, Remove returns null, so eo goes back to
                    // null and the next add starts again from Combine(null, value).
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eo, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetDocumentChunkedCompleted follows the same pattern over its own field ep; subscribing
        /// here never contends with subscribers of any other event in this class.
        /// </summary>
        public event GetDocumentChunkedCompletedEventHandler GetDocumentChunkedCompleted {
            add {
                GetDocumentChunkedCompletedEventHandler handler;
                handler = this.ep;
                // handler2 is declared outside the loop because the while condition compares
                // against it, and C# does not let a do-while condition see variables declared
                // inside the body.
                GetDocumentChunkedCompletedEventHandler handler2;
                do {
                    // On a retry, the snapshot comes from the value CompareExchange just returned,
                    // so ep is not read again separately.
                    handler2 = handler;
                    GetDocumentChunkedCompletedEventHandler newHandler = ((GetDocumentChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Trace of a conflict: thread A reads ep as h1, thread B swaps in h1, h2
                    // first; A's exchange fails and returns h1, h2, A copies that to handler2, and
                    // its next attempt writes h1, h2, h3.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ep, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetDocumentChunkedCompletedEventHandler handler;
                handler = this.ep;
                GetDocumentChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Passing a null value to Remove returns the existing list as it is, so
                    // removing a null handler leaves ep unchanged.
                    GetDocumentChunkedCompletedEventHandler newHandler = ((GetDocumentChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ep, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetDocumentVersionChunkedCompleted keeps its subscriber list in eq, which is changed
        /// only by the two accessors below.
        /// </summary>
        public event GetDocumentVersionChunkedCompletedEventHandler GetDocumentVersionChunkedCompleted {
            add {
                GetDocumentVersionChunkedCompletedEventHandler handler;
                handler = this.eq;
                GetDocumentVersionChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // The cast is needed because Delegate.Combine returns the base Delegate type;
                    // it always holds here because handler2 and value share the same delegate
                    // type.
                    GetDocumentVersionChunkedCompletedEventHandler newHandler = ((GetDocumentVersionChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // newHandler is built fresh on each pass; a list built for a failed attempt is
                    // dropped and rebuilt from the newer snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eq, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetDocumentVersionChunkedCompletedEventHandler handler;
                // Like add, remove begins with an unsynchronized read of eq that the exchange
                // below validates.
                handler = this.eq;
                GetDocumentVersionChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove on a null eq returns null, so removing from an event with no
                    // subscribers leaves eq null and the loop ends on the first pass.
                    GetDocumentVersionChunkedCompletedEventHandler newHandler = ((GetDocumentVersionChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eq, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// OpenFileCopySessionCompleted stores its handlers in er; their order in the list follows
        /// the order in which add attempts succeeded.
        /// </summary>
        public event OpenFileCopySessionCompletedEventHandler OpenFileCopySessionCompleted {
            add {
                OpenFileCopySessionCompletedEventHandler handler;
                handler = this.er;
                OpenFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Adding the same handler twice is not filtered out: Combine appends it again,
                    // so er then holds it twice and a single remove takes out only one copy.
                    OpenFileCopySessionCompletedEventHandler newHandler = ((OpenFileCopySessionCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // When er is null and no other thread interferes, CompareExchange(ref er,
                    // value, null) returns null, which equals handler2, and the loop stops after
                    // one pass.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.er, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                OpenFileCopySessionCompletedEventHandler handler;
                handler = this.er;
                OpenFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Any code already holding the earlier delegate read from er keeps the full
                    // old list, including the handler being removed, because Remove returns a new
                    // list instead of editing the old one.
                    OpenFileCopySessionCompletedEventHandler newHandler = ((OpenFileCopySessionCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.er, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// WriteChunkCompleted uses es with the same lock-free pattern, so a subscriber never
        /// blocks; under contention a thread only loops some extra times.
        /// </summary>
        public event WriteChunkCompletedEventHandler WriteChunkCompleted {
            add {
                WriteChunkCompletedEventHandler handler;
                handler = this.es;
                WriteChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine with a null value returns handler2 unchanged, so adding null writes
                    // the same list back to es and changes nothing.
                    WriteChunkCompletedEventHandler newHandler = ((WriteChunkCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Each swap is atomic only for es itself; subscribing to this event and
                    // another one are two separate operations, and another thread can observe one
                    // done before the other.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.es, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                WriteChunkCompletedEventHandler handler;
                handler = this.es;
                WriteChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // If value is a multicast delegate, Remove looks for its whole invocation list
                    // as one contiguous run in es; when that run is not found, nothing is removed.
                    WriteChunkCompletedEventHandler newHandler = ((WriteChunkCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.es, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// ReadChunkCompleted keeps its subscribers in et and changes them only by whole-list
        /// replacement.
        /// </summary>
        public event ReadChunkCompletedEventHandler ReadChunkCompleted {
            add {
                ReadChunkCompletedEventHandler handler;
                handler = this.et;
                ReadChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // If value is itself multicast, Combine appends its whole invocation list
                    // after the handlers already in et, preserving their order.
                    ReadChunkCompletedEventHandler newHandler = ((ReadChunkCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // The returned value, not a fresh read of et, becomes the next snapshot, which
                    // keeps each retry consistent with exactly what the failed exchange saw.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.et, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                ReadChunkCompletedEventHandler handler;
                handler = this.et;
                ReadChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: et holding h1, h2, h3 and value h2 gives h1, h3; the exchange
                    // publishes that list only if et still holds the three-handler list this pass
                    // started from.
                    ReadChunkCompletedEventHandler newHandler = ((ReadChunkCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.et, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// CloseFileCopySessionCompleted uses eu; an add and a remove running at once on different
        /// threads both take effect, since the later CompareExchange fails and retries.
        /// </summary>
        public event CloseFileCopySessionCompletedEventHandler CloseFileCopySessionCompleted {
            add {
                CloseFileCopySessionCompletedEventHandler handler;
                handler = this.eu;
                CloseFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Starting from eu holding h1 and value h2, Combine returns a new two-entry
                    // list h1, h2 while the one-entry list h1 stays as it was.
                    CloseFileCopySessionCompletedEventHandler newHandler = ((CloseFileCopySessionCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eu, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                CloseFileCopySessionCompletedEventHandler handler;
                handler = this.eu;
                CloseFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    CloseFileCopySessionCompletedEventHandler newHandler = ((CloseFileCopySessionCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Trace of a remove racing an add: thread A reads eu as h1, h2 to remove h1,
                    // thread B first adds h3; A's exchange fails and returns h1, h2, h3, and A
                    // retries, writing h2, h3.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.eu, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// AddDocumentOptimisticallyCompleted keeps its handlers in ev, changed only through the
        /// loops below.
        /// </summary>
        public event AddDocumentOptimisticallyCompletedEventHandler AddDocumentOptimisticallyCompleted {
            add {
                AddDocumentOptimisticallyCompletedEventHandler handler;
                // ev is read once before the loop; later passes take their snapshot from the
                // CompareExchange result.
                handler = this.ev;
                AddDocumentOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    AddDocumentOptimisticallyCompletedEventHandler newHandler = ((AddDocumentOptimisticallyCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Nothing bounds the number of retries, but each failed pass means another
                    // thread's change to ev succeeded, so some thread always makes progress.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ev, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                AddDocumentOptimisticallyCompletedEventHandler handler;
                handler = this.ev;
                AddDocumentOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Removing a handler that was never added returns the current list as it is,
                    // and the exchange stores that same list back into ev.
                    AddDocumentOptimisticallyCompletedEventHandler newHandler = ((AddDocumentOptimisticallyCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ev, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// AddFolderOptimisticallyCompleted keeps its handlers in ew.
        /// </summary>
        public event AddFolderOptimisticallyCompletedEventHandler AddFolderOptimisticallyCompleted {
            add {
                AddFolderOptimisticallyCompletedEventHandler handler;
                handler = this.ew;
                AddFolderOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine(handler2, value) puts value at the end, so handlers in ew appear in
                    // subscription order.
                    AddFolderOptimisticallyCompletedEventHandler newHandler = ((AddFolderOptimisticallyCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // The exchange is attempted even when newHandler is the same as handler2, for
                    // example when value is null; writing the same reference back has no visible
                    // effect.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ew, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                AddFolderOptimisticallyCompletedEventHandler handler;
                handler = this.ew;
                AddFolderOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // After the only handler is removed, Remove yields null and ew is reset to
                    // null.
                    AddFolderOptimisticallyCompletedEventHandler newHandler = ((AddFolderOptimisticallyCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ew, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetSP2013WorkflowsCompleted keeps its handlers in ey.
        /// </summary>
        public event GetSP2013WorkflowsCompletedEventHandler GetSP2013WorkflowsCompleted {
            add {
                GetSP2013WorkflowsCompletedEventHandler handler;
                handler = this.ey;
                GetSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine allocates a new list on every attempt, retries included, so
                    // contention costs allocations but never leaves ey half-built.
                    GetSP2013WorkflowsCompletedEventHandler newHandler = ((GetSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ey, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetSP2013WorkflowsCompletedEventHandler handler;
                handler = this.ey;
                GetSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSP2013WorkflowsCompletedEventHandler newHandler = ((GetSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Remove matches handlers by target and method, so a second delegate made from
                    // the same method on the same object removes a matching earlier subscription
                    // from ey.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ey, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// MigrateSP2013WorkflowsCompleted keeps its handlers in ez.
        /// </summary>
        public event MigrateSP2013WorkflowsCompletedEventHandler MigrateSP2013WorkflowsCompleted {
            add {
                MigrateSP2013WorkflowsCompletedEventHandler handler;
                handler = this.ez;
                MigrateSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    // handler2 is refreshed at the top of every pass, so Combine and the exchange
                    // both work from the same snapshot of ez.
                    handler2 = handler;
                    MigrateSP2013WorkflowsCompletedEventHandler newHandler = ((MigrateSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Example with no conflict: ez holding h1 and value h2 give newHandler h1, h2;
                    // ez still holds h1, so the new list is written and h1 is returned, matching
                    // handler2 and ending the loop.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ez, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                MigrateSP2013WorkflowsCompletedEventHandler handler;
                handler = this.ez;
                MigrateSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove leaves the remaining handlers in ez in their original order.
                    MigrateSP2013WorkflowsCompletedEventHandler newHandler = ((MigrateSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ez, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// DeleteSP2013WorkflowsCompleted keeps its handlers in fa.
        /// </summary>
        public event DeleteSP2013WorkflowsCompletedEventHandler DeleteSP2013WorkflowsCompleted {
            add {
                DeleteSP2013WorkflowsCompletedEventHandler handler;
                handler = this.fa;
                DeleteSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    DeleteSP2013WorkflowsCompletedEventHandler newHandler = ((DeleteSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // When two threads add at once, only one CompareExchange on fa succeeds per
                    // round; the other gets the winner's list back and adds its handler on top of
                    // it.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fa, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                DeleteSP2013WorkflowsCompletedEventHandler handler;
                handler = this.fa;
                DeleteSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: fa holding h1, h1 and value h1 gives a single h1, since only the
                    // last occurrence is taken out.
                    DeleteSP2013WorkflowsCompletedEventHandler newHandler = ((DeleteSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fa, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// IsWorkflowServicesInstanceAvailableCompleted keeps its handlers in fb.
        /// </summary>
        public event IsWorkflowServicesInstanceAvailableCompletedEventHandler IsWorkflowServicesInstanceAvailableCompleted {
            add {
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler;
                // This snapshot is null when nothing has subscribed yet; Combine treats a null
                // first argument as an empty list.
                handler = this.fb;
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    IsWorkflowServicesInstanceAvailableCompletedEventHandler newHandler = ((IsWorkflowServicesInstanceAvailableCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fb, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler;
                handler = this.fb;
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    IsWorkflowServicesInstanceAvailableCompletedEventHandler newHandler = ((IsWorkflowServicesInstanceAvailableCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Together, Remove and the exchange take a handler out of fb in one atomic
                    // write; fb never holds a partly edited list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fb, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// ExecuteCommandCompleted keeps its handlers in fc.
        /// </summary>
        public event ExecuteCommandCompletedEventHandler ExecuteCommandCompleted {
            add {
                ExecuteCommandCompletedEventHandler handler;
                handler = this.fc;
                ExecuteCommandCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // The new list holds every handler in the snapshot plus value; handlers that
                    // other threads added after the snapshot are merged in by the retry.
                    ExecuteCommandCompletedEventHandler newHandler = ((ExecuteCommandCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fc, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                ExecuteCommandCompletedEventHandler handler;
                handler = this.fc;
                ExecuteCommandCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    ExecuteCommandCompletedEventHandler newHandler = ((ExecuteCommandCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // If two threads remove the same single handler from fc, the first succeeds;
                    // the second retries against the shorter list, and since no copy remains its
                    // Remove returns that list unchanged.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fc, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetLockedSitesCompleted keeps its handlers in fd.
        /// </summary>
        public event GetLockedSitesCompletedEventHandler GetLockedSitesCompleted {
            add {
                GetLockedSitesCompletedEventHandler handler;
                handler = this.fd;
                GetLockedSitesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetLockedSitesCompletedEventHandler newHandler = ((GetLockedSitesCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // CompareExchange is a full memory barrier, so once the write to fd succeeds,
                    // other threads reading fd see the new list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fd, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetLockedSitesCompletedEventHandler handler;
                handler = this.fd;
                GetLockedSitesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetLockedSitesCompletedEventHandler newHandler = ((GetLockedSitesCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fd, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetAddInsCompleted keeps its handlers in fe.
        /// </summary>
        public event GetAddInsCompletedEventHandler GetAddInsCompleted {
            add {
                GetAddInsCompletedEventHandler handler;
                handler = this.fe;
                GetAddInsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetAddInsCompletedEventHandler newHandler = ((GetAddInsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fe, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetAddInsCompletedEventHandler handler;
                handler = this.fe;
                GetAddInsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: fe null and value h1 give Remove(null, h1) = null; the exchange
                    // writes null over null and returns null, so the loop ends at once.
                    GetAddInsCompletedEventHandler newHandler = ((GetAddInsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fe, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// IsAppWebPartOnPageCompleted keeps its handlers in ff.
        /// </summary>
        public event IsAppWebPartOnPageCompletedEventHandler IsAppWebPartOnPageCompleted {
            add {
                IsAppWebPartOnPageCompletedEventHandler handler;
                handler = this.ff;
                IsAppWebPartOnPageCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: ff holding h1 and a multicast value h2, h3 gives h1, h2, h3.
                    IsAppWebPartOnPageCompletedEventHandler newHandler = ((IsAppWebPartOnPageCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ff, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                IsAppWebPartOnPageCompletedEventHandler handler;
                handler = this.ff;
                IsAppWebPartOnPageCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // From h1, h2, h3, removing the multicast value h2, h3 takes out that run and
                    // leaves h1; removing h3, h2 finds no run in that order and leaves ff as it
                    // was.
                    IsAppWebPartOnPageCompletedEventHandler newHandler = ((IsAppWebPartOnPageCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ff, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetListWorkflowRunning2010Completed keeps its handlers in fg.
        /// </summary>
        public event GetListWorkflowRunning2010CompletedEventHandler GetListWorkflowRunning2010Completed {
            add {
                GetListWorkflowRunning2010CompletedEventHandler handler;
                handler = this.fg;
                GetListWorkflowRunning2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetListWorkflowRunning2010CompletedEventHandler newHandler = ((GetListWorkflowRunning2010CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // If the exchange fails, nothing is written on this pass, so fg never holds a
                    // list built from an outdated snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fg, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetListWorkflowRunning2010CompletedEventHandler handler;
                handler = this.fg;
                GetListWorkflowRunning2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetListWorkflowRunning2010CompletedEventHandler newHandler = ((GetListWorkflowRunning2010CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fg, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetBrowserFileHandlingCompleted keeps its handlers in fh.
        /// </summary>
        public event GetBrowserFileHandlingCompletedEventHandler GetBrowserFileHandlingCompleted {
            add {
                // handler carries first the initial read of fh and then each value CompareExchange
                // returns, while handler2 holds the snapshot the current pass works on.
                GetBrowserFileHandlingCompletedEventHandler handler;
                handler = this.fh;
                GetBrowserFileHandlingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBrowserFileHandlingCompletedEventHandler newHandler = ((GetBrowserFileHandlingCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fh, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetBrowserFileHandlingCompletedEventHandler handler;
                handler = this.fh;
                GetBrowserFileHandlingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBrowserFileHandlingCompletedEventHandler newHandler = ((GetBrowserFileHandlingCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fh, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetBcsApplicationsCompleted keeps its handlers in fi.
        /// </summary>
        public event GetBcsApplicationsCompletedEventHandler GetBcsApplicationsCompleted {
            add {
                GetBcsApplicationsCompletedEventHandler handler;
                handler = this.fi;
                GetBcsApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine throws only when its two arguments have different delegate types,
                    // which cannot happen here because both are
                    // GetBcsApplicationsCompletedEventHandler.
                    GetBcsApplicationsCompletedEventHandler newHandler = ((GetBcsApplicationsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fi, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetBcsApplicationsCompletedEventHandler handler;
                handler = this.fi;
                GetBcsApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBcsApplicationsCompletedEventHandler newHandler = ((GetBcsApplicationsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fi, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetCustomProfilePropertyMappingCompleted keeps its handlers in fj.
        /// </summary>
        public event GetCustomProfilePropertyMappingCompletedEventHandler GetCustomProfilePropertyMappingCompleted {
            add {
                GetCustomProfilePropertyMappingCompletedEventHandler handler;
                handler = this.fj;
                GetCustomProfilePropertyMappingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetCustomProfilePropertyMappingCompletedEventHandler newHandler = ((GetCustomProfilePropertyMappingCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fj, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetCustomProfilePropertyMappingCompletedEventHandler handler;
                handler = this.fj;
                GetCustomProfilePropertyMappingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetCustomProfilePropertyMappingCompletedEventHandler newHandler = ((GetCustomProfilePropertyMappingCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Unsubscribing does not wait for callbacks already running; it only changes
                    // which list fj holds for later reads.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fj, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetInfopathsCompleted keeps its handlers in fk.
        /// </summary>
        public event GetInfopathsCompletedEventHandler GetInfopathsCompleted {
            add {
                GetInfopathsCompletedEventHandler handler;
                handler = this.fk;
                GetInfopathsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetInfopathsCompletedEventHandler newHandler = ((GetInfopathsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Example: fk holding h1, h2 and value h1 gives h1, h2, h1; a later removal of
                    // h1 leaves h1, h2 because the last copy goes first.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fk, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetInfopathsCompletedEventHandler handler;
                handler = this.fk;
                GetInfopathsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetInfopathsCompletedEventHandler newHandler = ((GetInfopathsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fk, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetSecureStorageApplicationsCompleted keeps its handlers in fl.
        /// </summary>
        public event GetSecureStorageApplicationsCompletedEventHandler GetSecureStorageApplicationsCompleted {
            add {
                GetSecureStorageApplicationsCompletedEventHandler handler;
                handler = this.fl;
                GetSecureStorageApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSecureStorageApplicationsCompletedEventHandler newHandler = ((GetSecureStorageApplicationsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fl, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetSecureStorageApplicationsCompletedEventHandler handler;
                handler = this.fl;
                GetSecureStorageApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSecureStorageApplicationsCompletedEventHandler newHandler = ((GetSecureStorageApplicationsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // The while check compares the value fl held at the exchange with this pass's
                    // snapshot; only a match ends the removal.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fl, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWebApplicationPoliciesCompleted keeps its handlers in fm.
        /// </summary>
        public event GetWebApplicationPoliciesCompletedEventHandler GetWebApplicationPoliciesCompleted {
            add {
                GetWebApplicationPoliciesCompletedEventHandler handler;
                handler = this.fm;
                GetWebApplicationPoliciesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWebApplicationPoliciesCompletedEventHandler newHandler = ((GetWebApplicationPoliciesCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // A thread that keeps losing the race on fm rebuilds newHandler each time from
                    // the latest list, so its handler is never lost, only added later.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fm, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWebApplicationPoliciesCompletedEventHandler handler;
                handler = this.fm;
                GetWebApplicationPoliciesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWebApplicationPoliciesCompletedEventHandler newHandler = ((GetWebApplicationPoliciesCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fm, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWorkflowAssociation2013Completed keeps its handlers in fn.
        /// </summary>
        public event GetWorkflowAssociation2013CompletedEventHandler GetWorkflowAssociation2013Completed {
            add {
                GetWorkflowAssociation2013CompletedEventHandler handler;
                handler = this.fn;
                GetWorkflowAssociation2013CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2013CompletedEventHandler newHandler = ((GetWorkflowAssociation2013CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fn, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWorkflowAssociation2013CompletedEventHandler handler;
                handler = this.fn;
                GetWorkflowAssociation2013CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Removing from fn produces a new list without value's last run; the old list
                    // is left intact for anything still holding it.
                    GetWorkflowAssociation2013CompletedEventHandler newHandler = ((GetWorkflowAssociation2013CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fn, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWorkflowAssociation2010Completed keeps its handlers in fo, the last of these
        /// per-event fields, and follows the same rules as every accessor above.
        /// </summary>
        public event GetWorkflowAssociation2010CompletedEventHandler GetWorkflowAssociation2010Completed {
            add {
                GetWorkflowAssociation2010CompletedEventHandler handler;
                handler = this.fo;
                GetWorkflowAssociation2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2010CompletedEventHandler newHandler = ((GetWorkflowAssociation2010CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // As in every add here, fo changes only if it still holds handler2; otherwise
                    // the returned list becomes the next snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fo, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWorkflowAssociation2010CompletedEventHandler handler;
                handler = this.fo;
                GetWorkflowAssociation2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2010CompletedEventHandler newHandler = ((GetWorkflowAssociation2010CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // As with every remove here, a null result from Remove resets fo to null, and
                    // a later add begins again from an empty list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.fo, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
    }
}
