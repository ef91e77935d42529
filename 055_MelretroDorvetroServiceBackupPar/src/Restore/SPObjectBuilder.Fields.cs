using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    // The constructor, fields and disposal of SPObjectBuilder, whose method groups are in the other SPObjectBuilder.*.cs files.
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        private readonly PartialRestoreEngine restoreEngine;

        private readonly List<Guid> spListsToReEnableForceCheckout = new List<Guid>();

        /// <summary>Surveys whose AllowMultiResponses was switched on so that several responses of one user could be restored.</summary>
        private readonly List<Guid> spListsToReDisableAllowMultiResponses = new List<Guid>();

        /// <summary>Records undeclared to be restored: list item unique id to the id of its list.</summary>
        private readonly Dictionary<Guid, Guid> spListItemsToReDeclareAsRecords = new Dictionary<Guid, Guid>();

        /// <summary>Per workflow base template id: the backed-up workflow association id to the id of the association restored for it.</summary>
        private readonly Dictionary<Guid, Dictionary<Guid, Guid>> workflowAssociationRemaps = new Dictionary<Guid, Dictionary<Guid, Guid>>();

        /// <summary>Keys of the warnings already reported, so that each is reported once.</summary>
        private readonly HashSet<string> raisedWarningKeys = new HashSet<string>();

        /// <summary>Login names that could not be resolved to a user of the target site; user field values naming them are left out.</summary>
        private readonly HashSet<string> invalidUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private bool disposed;

        internal SPObjectBuilder(PartialRestoreEngine restoreEngine)
        {
            this.restoreEngine = restoreEngine;
        }

        internal IList<OperationMessage> OperationMessages
        {
            get { return restoreEngine.OperationMessages; }
        }

        private ICollection<string> RaisedWarningKeys
        {
            get { return raisedWarningKeys; }
        }

        public void Dispose()
        {
            if (disposed) return;
            foreach (KeyValuePair<Guid, Guid> record in spListItemsToReDeclareAsRecords)
                SPObjectHelper.ReDeclareListItemAsRecord(record.Key, record.Value);
            foreach (Guid listId in spListsToReDisableAllowMultiResponses)
                SPObjectHelper.ReDisableAllowMultiResponsesOnList(listId);
            foreach (Guid listId in spListsToReEnableForceCheckout)
                SPObjectHelper.ReEnableForceCheckoutOnList(listId);
            disposed = true;
        }
    }
}
