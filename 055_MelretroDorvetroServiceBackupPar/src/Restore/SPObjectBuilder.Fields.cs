using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    // The constructor, fields and disposal of SPObjectBuilder, whose method groups are in SPObjectBuilder.cs … .6.cs.
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        private readonly PartialRestoreEngine restoreEngine;

        private readonly List<Guid> spListsToReEnableForceCheckout = new List<Guid>();

        private bool disposed;

        internal SPObjectBuilder(PartialRestoreEngine restoreEngine)
        {
            this.restoreEngine = restoreEngine;
        }

        internal IList<OperationMessage> OperationMessages
        {
            get { return restoreEngine.OperationMessages; }
        }

        public void Dispose()
        {
            if (disposed) return;
            foreach (Guid listId in spListsToReEnableForceCheckout)
                SPObjectHelper.ReEnableForceCheckoutOnList(listId);
            disposed = true;
        }
    }
}
