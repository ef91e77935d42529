/*
 * Lets callers subscribe and unsubscribe handlers on the SOAP client's completion events without
 * taking a lock. Each event has its own field, named after the event, and only that event's two accessors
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
        /// UpdateDocumentChunkedCompleted uses explicit add and remove accessors over the field UpdateDocumentChunkedCompletedEvent
        /// instead of a field-like event, so every subscription change goes through the
        /// compare-and-swap loops below and no lock is taken.
        /// </summary>
        public event UpdateDocumentChunkedCompletedEventHandler UpdateDocumentChunkedCompleted {
            add {
                UpdateDocumentChunkedCompletedEventHandler handler;
                // The first read of UpdateDocumentChunkedCompletedEvent needs no synchronization; if it is stale, the
                // CompareExchange below notices and the loop retries with the value it returns.
                handler = this.UpdateDocumentChunkedCompletedEvent;
                UpdateDocumentChunkedCompletedEventHandler handler2;
                // A do-while is used because at least one swap attempt must always run; the loop
                // exits only after an attempt finds its snapshot still in UpdateDocumentChunkedCompletedEvent.
                do {
                    handler2 = handler;
                    // Delegates are immutable, so Combine builds a new invocation list and never
                    // alters the one in UpdateDocumentChunkedCompletedEvent. Example: UpdateDocumentChunkedCompletedEvent null and value h1 gives Combine(null, h1)
                    // = h1; UpdateDocumentChunkedCompletedEvent holding h1 and value h2 gives a new list h1, h2.
                    UpdateDocumentChunkedCompletedEventHandler newHandler = ((UpdateDocumentChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // CompareExchange writes newHandler into UpdateDocumentChunkedCompletedEvent only if UpdateDocumentChunkedCompletedEvent still holds handler2,
                    // and always returns what UpdateDocumentChunkedCompletedEvent held just before; a returned value equal to the
                    // snapshot means the write happened.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.UpdateDocumentChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                UpdateDocumentChunkedCompletedEventHandler handler;
                handler = this.UpdateDocumentChunkedCompletedEvent;
                UpdateDocumentChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove takes out the last occurrence of value's invocation list. Example: UpdateDocumentChunkedCompletedEvent
                    // holding h1, h2, h1 and value h1 gives h1, h2; if value is not present, the
                    // same list comes back and the swap writes it unchanged.
                    UpdateDocumentChunkedCompletedEventHandler newHandler = ((UpdateDocumentChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // If the removal leaves no handlers, Remove returns null, so UpdateDocumentChunkedCompletedEvent goes back to
                    // null and the next add starts again from Combine(null, value).
                    handler = System.Threading.Interlocked.CompareExchange(ref this.UpdateDocumentChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetDocumentChunkedCompleted follows the same pattern over its own field GetDocumentChunkedCompletedEvent; subscribing
        /// here never contends with subscribers of any other event in this class.
        /// </summary>
        public event GetDocumentChunkedCompletedEventHandler GetDocumentChunkedCompleted {
            add {
                GetDocumentChunkedCompletedEventHandler handler;
                handler = this.GetDocumentChunkedCompletedEvent;
                // handler2 is declared outside the loop because the while condition compares
                // against it, and C# does not let a do-while condition see variables declared
                // inside the body.
                GetDocumentChunkedCompletedEventHandler handler2;
                do {
                    // On a retry, the snapshot comes from the value CompareExchange just returned,
                    // so GetDocumentChunkedCompletedEvent is not read again separately.
                    handler2 = handler;
                    GetDocumentChunkedCompletedEventHandler newHandler = ((GetDocumentChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Trace of a conflict: thread A reads GetDocumentChunkedCompletedEvent as h1, thread B swaps in h1, h2
                    // first; A's exchange fails and returns h1, h2, A copies that to handler2, and
                    // its next attempt writes h1, h2, h3.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetDocumentChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetDocumentChunkedCompletedEventHandler handler;
                handler = this.GetDocumentChunkedCompletedEvent;
                GetDocumentChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Passing a null value to Remove returns the existing list as it is, so
                    // removing a null handler leaves GetDocumentChunkedCompletedEvent unchanged.
                    GetDocumentChunkedCompletedEventHandler newHandler = ((GetDocumentChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetDocumentChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetDocumentVersionChunkedCompleted keeps its subscriber list in GetDocumentVersionChunkedCompletedEvent, which is changed
        /// only by the two accessors below.
        /// </summary>
        public event GetDocumentVersionChunkedCompletedEventHandler GetDocumentVersionChunkedCompleted {
            add {
                GetDocumentVersionChunkedCompletedEventHandler handler;
                handler = this.GetDocumentVersionChunkedCompletedEvent;
                GetDocumentVersionChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // The cast is needed because Delegate.Combine returns the base Delegate type;
                    // it always holds here because handler2 and value share the same delegate
                    // type.
                    GetDocumentVersionChunkedCompletedEventHandler newHandler = ((GetDocumentVersionChunkedCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // newHandler is built fresh on each pass; a list built for a failed attempt is
                    // dropped and rebuilt from the newer snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetDocumentVersionChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetDocumentVersionChunkedCompletedEventHandler handler;
                // Like add, remove begins with an unsynchronized read of GetDocumentVersionChunkedCompletedEvent that the exchange
                // below validates.
                handler = this.GetDocumentVersionChunkedCompletedEvent;
                GetDocumentVersionChunkedCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove on a null GetDocumentVersionChunkedCompletedEvent returns null, so removing from an event with no
                    // subscribers leaves GetDocumentVersionChunkedCompletedEvent null and the loop ends on the first pass.
                    GetDocumentVersionChunkedCompletedEventHandler newHandler = ((GetDocumentVersionChunkedCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetDocumentVersionChunkedCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// OpenFileCopySessionCompleted stores its handlers in OpenFileCopySessionCompletedEvent; their order in the list follows
        /// the order in which add attempts succeeded.
        /// </summary>
        public event OpenFileCopySessionCompletedEventHandler OpenFileCopySessionCompleted {
            add {
                OpenFileCopySessionCompletedEventHandler handler;
                handler = this.OpenFileCopySessionCompletedEvent;
                OpenFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Adding the same handler twice is not filtered out: Combine appends it again,
                    // so OpenFileCopySessionCompletedEvent then holds it twice and a single remove takes out only one copy.
                    OpenFileCopySessionCompletedEventHandler newHandler = ((OpenFileCopySessionCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // When OpenFileCopySessionCompletedEvent is null and no other thread interferes, CompareExchange(ref OpenFileCopySessionCompletedEvent,
                    // value, null) returns null, which equals handler2, and the loop stops after
                    // one pass.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.OpenFileCopySessionCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                OpenFileCopySessionCompletedEventHandler handler;
                handler = this.OpenFileCopySessionCompletedEvent;
                OpenFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Any code already holding the earlier delegate read from OpenFileCopySessionCompletedEvent keeps the full
                    // old list, including the handler being removed, because Remove returns a new
                    // list instead of editing the old one.
                    OpenFileCopySessionCompletedEventHandler newHandler = ((OpenFileCopySessionCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.OpenFileCopySessionCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// WriteChunkCompleted uses WriteChunkCompletedEvent with the same lock-free pattern, so a subscriber never
        /// blocks; under contention a thread only loops some extra times.
        /// </summary>
        public event WriteChunkCompletedEventHandler WriteChunkCompleted {
            add {
                WriteChunkCompletedEventHandler handler;
                handler = this.WriteChunkCompletedEvent;
                WriteChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine with a null value returns handler2 unchanged, so adding null writes
                    // the same list back to WriteChunkCompletedEvent and changes nothing.
                    WriteChunkCompletedEventHandler newHandler = ((WriteChunkCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Each swap is atomic only for WriteChunkCompletedEvent itself; subscribing to this event and
                    // another one are two separate operations, and another thread can observe one
                    // done before the other.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.WriteChunkCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                WriteChunkCompletedEventHandler handler;
                handler = this.WriteChunkCompletedEvent;
                WriteChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // If value is a multicast delegate, Remove looks for its whole invocation list
                    // as one contiguous run in WriteChunkCompletedEvent; when that run is not found, nothing is removed.
                    WriteChunkCompletedEventHandler newHandler = ((WriteChunkCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.WriteChunkCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// ReadChunkCompleted keeps its subscribers in ReadChunkCompletedEvent and changes them only by whole-list
        /// replacement.
        /// </summary>
        public event ReadChunkCompletedEventHandler ReadChunkCompleted {
            add {
                ReadChunkCompletedEventHandler handler;
                handler = this.ReadChunkCompletedEvent;
                ReadChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // If value is itself multicast, Combine appends its whole invocation list
                    // after the handlers already in ReadChunkCompletedEvent, preserving their order.
                    ReadChunkCompletedEventHandler newHandler = ((ReadChunkCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // The returned value, not a fresh read of ReadChunkCompletedEvent, becomes the next snapshot, which
                    // keeps each retry consistent with exactly what the failed exchange saw.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ReadChunkCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                ReadChunkCompletedEventHandler handler;
                handler = this.ReadChunkCompletedEvent;
                ReadChunkCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: ReadChunkCompletedEvent holding h1, h2, h3 and value h2 gives h1, h3; the exchange
                    // publishes that list only if ReadChunkCompletedEvent still holds the three-handler list this pass
                    // started from.
                    ReadChunkCompletedEventHandler newHandler = ((ReadChunkCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ReadChunkCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// CloseFileCopySessionCompleted uses CloseFileCopySessionCompletedEvent; an add and a remove running at once on different
        /// threads both take effect, since the later CompareExchange fails and retries.
        /// </summary>
        public event CloseFileCopySessionCompletedEventHandler CloseFileCopySessionCompleted {
            add {
                CloseFileCopySessionCompletedEventHandler handler;
                handler = this.CloseFileCopySessionCompletedEvent;
                CloseFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Starting from CloseFileCopySessionCompletedEvent holding h1 and value h2, Combine returns a new two-entry
                    // list h1, h2 while the one-entry list h1 stays as it was.
                    CloseFileCopySessionCompletedEventHandler newHandler = ((CloseFileCopySessionCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.CloseFileCopySessionCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                CloseFileCopySessionCompletedEventHandler handler;
                handler = this.CloseFileCopySessionCompletedEvent;
                CloseFileCopySessionCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    CloseFileCopySessionCompletedEventHandler newHandler = ((CloseFileCopySessionCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Trace of a remove racing an add: thread A reads CloseFileCopySessionCompletedEvent as h1, h2 to remove h1,
                    // thread B first adds h3; A's exchange fails and returns h1, h2, h3, and A
                    // retries, writing h2, h3.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.CloseFileCopySessionCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// AddDocumentOptimisticallyCompleted keeps its handlers in AddDocumentOptimisticallyCompletedEvent, changed only through the
        /// loops below.
        /// </summary>
        public event AddDocumentOptimisticallyCompletedEventHandler AddDocumentOptimisticallyCompleted {
            add {
                AddDocumentOptimisticallyCompletedEventHandler handler;
                // AddDocumentOptimisticallyCompletedEvent is read once before the loop; later passes take their snapshot from the
                // CompareExchange result.
                handler = this.AddDocumentOptimisticallyCompletedEvent;
                AddDocumentOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    AddDocumentOptimisticallyCompletedEventHandler newHandler = ((AddDocumentOptimisticallyCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Nothing bounds the number of retries, but each failed pass means another
                    // thread's change to AddDocumentOptimisticallyCompletedEvent succeeded, so some thread always makes progress.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.AddDocumentOptimisticallyCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                AddDocumentOptimisticallyCompletedEventHandler handler;
                handler = this.AddDocumentOptimisticallyCompletedEvent;
                AddDocumentOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Removing a handler that was never added returns the current list as it is,
                    // and the exchange stores that same list back into AddDocumentOptimisticallyCompletedEvent.
                    AddDocumentOptimisticallyCompletedEventHandler newHandler = ((AddDocumentOptimisticallyCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.AddDocumentOptimisticallyCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// AddFolderOptimisticallyCompleted keeps its handlers in AddFolderOptimisticallyCompletedEvent.
        /// </summary>
        public event AddFolderOptimisticallyCompletedEventHandler AddFolderOptimisticallyCompleted {
            add {
                AddFolderOptimisticallyCompletedEventHandler handler;
                handler = this.AddFolderOptimisticallyCompletedEvent;
                AddFolderOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine(handler2, value) puts value at the end, so handlers in AddFolderOptimisticallyCompletedEvent appear in
                    // subscription order.
                    AddFolderOptimisticallyCompletedEventHandler newHandler = ((AddFolderOptimisticallyCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // The exchange is attempted even when newHandler is the same as handler2, for
                    // example when value is null; writing the same reference back has no visible
                    // effect.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.AddFolderOptimisticallyCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                AddFolderOptimisticallyCompletedEventHandler handler;
                handler = this.AddFolderOptimisticallyCompletedEvent;
                AddFolderOptimisticallyCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // After the only handler is removed, Remove yields null and AddFolderOptimisticallyCompletedEvent is reset to
                    // null.
                    AddFolderOptimisticallyCompletedEventHandler newHandler = ((AddFolderOptimisticallyCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.AddFolderOptimisticallyCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetSP2013WorkflowsCompleted keeps its handlers in GetSP2013WorkflowsCompletedEvent.
        /// </summary>
        public event GetSP2013WorkflowsCompletedEventHandler GetSP2013WorkflowsCompleted {
            add {
                GetSP2013WorkflowsCompletedEventHandler handler;
                handler = this.GetSP2013WorkflowsCompletedEvent;
                GetSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine allocates a new list on every attempt, retries included, so
                    // contention costs allocations but never leaves GetSP2013WorkflowsCompletedEvent half-built.
                    GetSP2013WorkflowsCompletedEventHandler newHandler = ((GetSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetSP2013WorkflowsCompletedEventHandler handler;
                handler = this.GetSP2013WorkflowsCompletedEvent;
                GetSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSP2013WorkflowsCompletedEventHandler newHandler = ((GetSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Remove matches handlers by target and method, so a second delegate made from
                    // the same method on the same object removes a matching earlier subscription
                    // from GetSP2013WorkflowsCompletedEvent.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// MigrateSP2013WorkflowsCompleted keeps its handlers in MigrateSP2013WorkflowsCompletedEvent.
        /// </summary>
        public event MigrateSP2013WorkflowsCompletedEventHandler MigrateSP2013WorkflowsCompleted {
            add {
                MigrateSP2013WorkflowsCompletedEventHandler handler;
                handler = this.MigrateSP2013WorkflowsCompletedEvent;
                MigrateSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    // handler2 is refreshed at the top of every pass, so Combine and the exchange
                    // both work from the same snapshot of MigrateSP2013WorkflowsCompletedEvent.
                    handler2 = handler;
                    MigrateSP2013WorkflowsCompletedEventHandler newHandler = ((MigrateSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Example with no conflict: MigrateSP2013WorkflowsCompletedEvent holding h1 and value h2 give newHandler h1, h2;
                    // MigrateSP2013WorkflowsCompletedEvent still holds h1, so the new list is written and h1 is returned, matching
                    // handler2 and ending the loop.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.MigrateSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                MigrateSP2013WorkflowsCompletedEventHandler handler;
                handler = this.MigrateSP2013WorkflowsCompletedEvent;
                MigrateSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Remove leaves the remaining handlers in MigrateSP2013WorkflowsCompletedEvent in their original order.
                    MigrateSP2013WorkflowsCompletedEventHandler newHandler = ((MigrateSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.MigrateSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// DeleteSP2013WorkflowsCompleted keeps its handlers in DeleteSP2013WorkflowsCompletedEvent.
        /// </summary>
        public event DeleteSP2013WorkflowsCompletedEventHandler DeleteSP2013WorkflowsCompleted {
            add {
                DeleteSP2013WorkflowsCompletedEventHandler handler;
                handler = this.DeleteSP2013WorkflowsCompletedEvent;
                DeleteSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    DeleteSP2013WorkflowsCompletedEventHandler newHandler = ((DeleteSP2013WorkflowsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // When two threads add at once, only one CompareExchange on DeleteSP2013WorkflowsCompletedEvent succeeds per
                    // round; the other gets the winner's list back and adds its handler on top of
                    // it.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.DeleteSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                DeleteSP2013WorkflowsCompletedEventHandler handler;
                handler = this.DeleteSP2013WorkflowsCompletedEvent;
                DeleteSP2013WorkflowsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: DeleteSP2013WorkflowsCompletedEvent holding h1, h1 and value h1 gives a single h1, since only the
                    // last occurrence is taken out.
                    DeleteSP2013WorkflowsCompletedEventHandler newHandler = ((DeleteSP2013WorkflowsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.DeleteSP2013WorkflowsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// IsWorkflowServicesInstanceAvailableCompleted keeps its handlers in IsWorkflowServicesInstanceAvailableCompletedEvent.
        /// </summary>
        public event IsWorkflowServicesInstanceAvailableCompletedEventHandler IsWorkflowServicesInstanceAvailableCompleted {
            add {
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler;
                // This snapshot is null when nothing has subscribed yet; Combine treats a null
                // first argument as an empty list.
                handler = this.IsWorkflowServicesInstanceAvailableCompletedEvent;
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    IsWorkflowServicesInstanceAvailableCompletedEventHandler newHandler = ((IsWorkflowServicesInstanceAvailableCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.IsWorkflowServicesInstanceAvailableCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler;
                handler = this.IsWorkflowServicesInstanceAvailableCompletedEvent;
                IsWorkflowServicesInstanceAvailableCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    IsWorkflowServicesInstanceAvailableCompletedEventHandler newHandler = ((IsWorkflowServicesInstanceAvailableCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Together, Remove and the exchange take a handler out of IsWorkflowServicesInstanceAvailableCompletedEvent in one atomic
                    // write; IsWorkflowServicesInstanceAvailableCompletedEvent never holds a partly edited list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.IsWorkflowServicesInstanceAvailableCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// ExecuteCommandCompleted keeps its handlers in ExecuteCommandCompletedEvent.
        /// </summary>
        public event ExecuteCommandCompletedEventHandler ExecuteCommandCompleted {
            add {
                ExecuteCommandCompletedEventHandler handler;
                handler = this.ExecuteCommandCompletedEvent;
                ExecuteCommandCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // The new list holds every handler in the snapshot plus value; handlers that
                    // other threads added after the snapshot are merged in by the retry.
                    ExecuteCommandCompletedEventHandler newHandler = ((ExecuteCommandCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ExecuteCommandCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                ExecuteCommandCompletedEventHandler handler;
                handler = this.ExecuteCommandCompletedEvent;
                ExecuteCommandCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    ExecuteCommandCompletedEventHandler newHandler = ((ExecuteCommandCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // If two threads remove the same single handler from ExecuteCommandCompletedEvent, the first succeeds;
                    // the second retries against the shorter list, and since no copy remains its
                    // Remove returns that list unchanged.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.ExecuteCommandCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetLockedSitesCompleted keeps its handlers in GetLockedSitesCompletedEvent.
        /// </summary>
        public event GetLockedSitesCompletedEventHandler GetLockedSitesCompleted {
            add {
                GetLockedSitesCompletedEventHandler handler;
                handler = this.GetLockedSitesCompletedEvent;
                GetLockedSitesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetLockedSitesCompletedEventHandler newHandler = ((GetLockedSitesCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // CompareExchange is a full memory barrier, so once the write to GetLockedSitesCompletedEvent succeeds,
                    // other threads reading GetLockedSitesCompletedEvent see the new list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetLockedSitesCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetLockedSitesCompletedEventHandler handler;
                handler = this.GetLockedSitesCompletedEvent;
                GetLockedSitesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetLockedSitesCompletedEventHandler newHandler = ((GetLockedSitesCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetLockedSitesCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetAddInsCompleted keeps its handlers in GetAddInsCompletedEvent.
        /// </summary>
        public event GetAddInsCompletedEventHandler GetAddInsCompleted {
            add {
                GetAddInsCompletedEventHandler handler;
                handler = this.GetAddInsCompletedEvent;
                GetAddInsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetAddInsCompletedEventHandler newHandler = ((GetAddInsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetAddInsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetAddInsCompletedEventHandler handler;
                handler = this.GetAddInsCompletedEvent;
                GetAddInsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: GetAddInsCompletedEvent null and value h1 give Remove(null, h1) = null; the exchange
                    // writes null over null and returns null, so the loop ends at once.
                    GetAddInsCompletedEventHandler newHandler = ((GetAddInsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetAddInsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// IsAppWebPartOnPageCompleted keeps its handlers in IsAppWebPartOnPageCompletedEvent.
        /// </summary>
        public event IsAppWebPartOnPageCompletedEventHandler IsAppWebPartOnPageCompleted {
            add {
                IsAppWebPartOnPageCompletedEventHandler handler;
                handler = this.IsAppWebPartOnPageCompletedEvent;
                IsAppWebPartOnPageCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Example: IsAppWebPartOnPageCompletedEvent holding h1 and a multicast value h2, h3 gives h1, h2, h3.
                    IsAppWebPartOnPageCompletedEventHandler newHandler = ((IsAppWebPartOnPageCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.IsAppWebPartOnPageCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                IsAppWebPartOnPageCompletedEventHandler handler;
                handler = this.IsAppWebPartOnPageCompletedEvent;
                IsAppWebPartOnPageCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // From h1, h2, h3, removing the multicast value h2, h3 takes out that run and
                    // leaves h1; removing h3, h2 finds no run in that order and leaves IsAppWebPartOnPageCompletedEvent as it
                    // was.
                    IsAppWebPartOnPageCompletedEventHandler newHandler = ((IsAppWebPartOnPageCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.IsAppWebPartOnPageCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetListWorkflowRunning2010Completed keeps its handlers in GetListWorkflowRunning2010CompletedEvent.
        /// </summary>
        public event GetListWorkflowRunning2010CompletedEventHandler GetListWorkflowRunning2010Completed {
            add {
                GetListWorkflowRunning2010CompletedEventHandler handler;
                handler = this.GetListWorkflowRunning2010CompletedEvent;
                GetListWorkflowRunning2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetListWorkflowRunning2010CompletedEventHandler newHandler = ((GetListWorkflowRunning2010CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // If the exchange fails, nothing is written on this pass, so GetListWorkflowRunning2010CompletedEvent never holds a
                    // list built from an outdated snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetListWorkflowRunning2010CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetListWorkflowRunning2010CompletedEventHandler handler;
                handler = this.GetListWorkflowRunning2010CompletedEvent;
                GetListWorkflowRunning2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetListWorkflowRunning2010CompletedEventHandler newHandler = ((GetListWorkflowRunning2010CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetListWorkflowRunning2010CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetBrowserFileHandlingCompleted keeps its handlers in GetBrowserFileHandlingCompletedEvent.
        /// </summary>
        public event GetBrowserFileHandlingCompletedEventHandler GetBrowserFileHandlingCompleted {
            add {
                // handler carries first the initial read of GetBrowserFileHandlingCompletedEvent and then each value CompareExchange
                // returns, while handler2 holds the snapshot the current pass works on.
                GetBrowserFileHandlingCompletedEventHandler handler;
                handler = this.GetBrowserFileHandlingCompletedEvent;
                GetBrowserFileHandlingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBrowserFileHandlingCompletedEventHandler newHandler = ((GetBrowserFileHandlingCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetBrowserFileHandlingCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetBrowserFileHandlingCompletedEventHandler handler;
                handler = this.GetBrowserFileHandlingCompletedEvent;
                GetBrowserFileHandlingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBrowserFileHandlingCompletedEventHandler newHandler = ((GetBrowserFileHandlingCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetBrowserFileHandlingCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetBcsApplicationsCompleted keeps its handlers in GetBcsApplicationsCompletedEvent.
        /// </summary>
        public event GetBcsApplicationsCompletedEventHandler GetBcsApplicationsCompleted {
            add {
                GetBcsApplicationsCompletedEventHandler handler;
                handler = this.GetBcsApplicationsCompletedEvent;
                GetBcsApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Combine throws only when its two arguments have different delegate types,
                    // which cannot happen here because both are
                    // GetBcsApplicationsCompletedEventHandler.
                    GetBcsApplicationsCompletedEventHandler newHandler = ((GetBcsApplicationsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetBcsApplicationsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetBcsApplicationsCompletedEventHandler handler;
                handler = this.GetBcsApplicationsCompletedEvent;
                GetBcsApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetBcsApplicationsCompletedEventHandler newHandler = ((GetBcsApplicationsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetBcsApplicationsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetCustomProfilePropertyMappingCompleted keeps its handlers in GetCustomProfilePropertyMappingCompletedEvent.
        /// </summary>
        public event GetCustomProfilePropertyMappingCompletedEventHandler GetCustomProfilePropertyMappingCompleted {
            add {
                GetCustomProfilePropertyMappingCompletedEventHandler handler;
                handler = this.GetCustomProfilePropertyMappingCompletedEvent;
                GetCustomProfilePropertyMappingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetCustomProfilePropertyMappingCompletedEventHandler newHandler = ((GetCustomProfilePropertyMappingCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetCustomProfilePropertyMappingCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetCustomProfilePropertyMappingCompletedEventHandler handler;
                handler = this.GetCustomProfilePropertyMappingCompletedEvent;
                GetCustomProfilePropertyMappingCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetCustomProfilePropertyMappingCompletedEventHandler newHandler = ((GetCustomProfilePropertyMappingCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // Unsubscribing does not wait for callbacks already running; it only changes
                    // which list GetCustomProfilePropertyMappingCompletedEvent holds for later reads.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetCustomProfilePropertyMappingCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetInfopathsCompleted keeps its handlers in GetInfopathsCompletedEvent.
        /// </summary>
        public event GetInfopathsCompletedEventHandler GetInfopathsCompleted {
            add {
                GetInfopathsCompletedEventHandler handler;
                handler = this.GetInfopathsCompletedEvent;
                GetInfopathsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetInfopathsCompletedEventHandler newHandler = ((GetInfopathsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // Example: GetInfopathsCompletedEvent holding h1, h2 and value h1 gives h1, h2, h1; a later removal of
                    // h1 leaves h1, h2 because the last copy goes first.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetInfopathsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetInfopathsCompletedEventHandler handler;
                handler = this.GetInfopathsCompletedEvent;
                GetInfopathsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetInfopathsCompletedEventHandler newHandler = ((GetInfopathsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetInfopathsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetSecureStorageApplicationsCompleted keeps its handlers in GetSecureStorageApplicationsCompletedEvent.
        /// </summary>
        public event GetSecureStorageApplicationsCompletedEventHandler GetSecureStorageApplicationsCompleted {
            add {
                GetSecureStorageApplicationsCompletedEventHandler handler;
                handler = this.GetSecureStorageApplicationsCompletedEvent;
                GetSecureStorageApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSecureStorageApplicationsCompletedEventHandler newHandler = ((GetSecureStorageApplicationsCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetSecureStorageApplicationsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetSecureStorageApplicationsCompletedEventHandler handler;
                handler = this.GetSecureStorageApplicationsCompletedEvent;
                GetSecureStorageApplicationsCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetSecureStorageApplicationsCompletedEventHandler newHandler = ((GetSecureStorageApplicationsCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // The while check compares the value GetSecureStorageApplicationsCompletedEvent held at the exchange with this pass's
                    // snapshot; only a match ends the removal.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetSecureStorageApplicationsCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWebApplicationPoliciesCompleted keeps its handlers in GetWebApplicationPoliciesCompletedEvent.
        /// </summary>
        public event GetWebApplicationPoliciesCompletedEventHandler GetWebApplicationPoliciesCompleted {
            add {
                GetWebApplicationPoliciesCompletedEventHandler handler;
                handler = this.GetWebApplicationPoliciesCompletedEvent;
                GetWebApplicationPoliciesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWebApplicationPoliciesCompletedEventHandler newHandler = ((GetWebApplicationPoliciesCompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // A thread that keeps losing the race on GetWebApplicationPoliciesCompletedEvent rebuilds newHandler each time from
                    // the latest list, so its handler is never lost, only added later.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWebApplicationPoliciesCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWebApplicationPoliciesCompletedEventHandler handler;
                handler = this.GetWebApplicationPoliciesCompletedEvent;
                GetWebApplicationPoliciesCompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWebApplicationPoliciesCompletedEventHandler newHandler = ((GetWebApplicationPoliciesCompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWebApplicationPoliciesCompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWorkflowAssociation2013Completed keeps its handlers in GetWorkflowAssociation2013CompletedEvent.
        /// </summary>
        public event GetWorkflowAssociation2013CompletedEventHandler GetWorkflowAssociation2013Completed {
            add {
                GetWorkflowAssociation2013CompletedEventHandler handler;
                handler = this.GetWorkflowAssociation2013CompletedEvent;
                GetWorkflowAssociation2013CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2013CompletedEventHandler newHandler = ((GetWorkflowAssociation2013CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWorkflowAssociation2013CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWorkflowAssociation2013CompletedEventHandler handler;
                handler = this.GetWorkflowAssociation2013CompletedEvent;
                GetWorkflowAssociation2013CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    // Removing from GetWorkflowAssociation2013CompletedEvent produces a new list without value's last run; the old list
                    // is left intact for anything still holding it.
                    GetWorkflowAssociation2013CompletedEventHandler newHandler = ((GetWorkflowAssociation2013CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWorkflowAssociation2013CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
        
        /// <summary>
        /// GetWorkflowAssociation2010Completed keeps its handlers in GetWorkflowAssociation2010CompletedEvent, the last of these
        /// per-event fields, and follows the same rules as every accessor above.
        /// </summary>
        public event GetWorkflowAssociation2010CompletedEventHandler GetWorkflowAssociation2010Completed {
            add {
                GetWorkflowAssociation2010CompletedEventHandler handler;
                handler = this.GetWorkflowAssociation2010CompletedEvent;
                GetWorkflowAssociation2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2010CompletedEventHandler newHandler = ((GetWorkflowAssociation2010CompletedEventHandler)(System.Delegate.Combine(handler2, value)));
                    // As in every add here, GetWorkflowAssociation2010CompletedEvent changes only if it still holds handler2; otherwise
                    // the returned list becomes the next snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWorkflowAssociation2010CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
            remove {
                GetWorkflowAssociation2010CompletedEventHandler handler;
                handler = this.GetWorkflowAssociation2010CompletedEvent;
                GetWorkflowAssociation2010CompletedEventHandler handler2;
                do {
                    handler2 = handler;
                    GetWorkflowAssociation2010CompletedEventHandler newHandler = ((GetWorkflowAssociation2010CompletedEventHandler)(System.Delegate.Remove(handler2, value)));
                    // As with every remove here, a null result from Remove resets GetWorkflowAssociation2010CompletedEvent to null, and
                    // a later add begins again from an empty list.
                    handler = System.Threading.Interlocked.CompareExchange(ref this.GetWorkflowAssociation2010CompletedEvent, newHandler, handler2);
                }
                while ((handler != handler2));
            }
        }
    }
}
