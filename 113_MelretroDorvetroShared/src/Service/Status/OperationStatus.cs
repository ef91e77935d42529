/*
 * Base of the status objects sent for a remote backup operation. Each status carries the
 * operation's Guid, fixed at construction, and a status code that subclass constructors set and
 * callers may change. GetServiceModelKnownTypes lists the concrete partial, Cdb and VSS status
 * types so the data contract serializer can handle them where a member is typed as this base
 * class.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    /// <summary>
    /// Contains all of the information about a backup remote operation
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class OperationStatus
    {
        private OperationStatusCode statusCode;
        private readonly Guid operationGuid;

        public OperationStatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        public Guid OperationGuid
        {
            get { return operationGuid; }
        }

        protected OperationStatus() { }


        protected OperationStatus(Guid operationGuid)
        {
            this.operationGuid = operationGuid;
        }

        public override string ToString()
        {
            return string.Format("OperationStatus. OperationGuid = {0}, status = {1}", operationGuid, statusCode);
        }

        /// <summary>
        /// The KnownType attribute finds this method by name, so it must stay static and
        /// parameterless and return IEnumerable&lt;Type&gt;. A new concrete status type has to be
        /// added to this list, or WCF serialization rejects it.
        /// </summary>
        public static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            return new Type[]
            {
                //Partial backup operations 
                typeof(PartialStartOperationStatus),
                typeof(PartialEndOperationStatus),
                typeof(PartialProgressOperationStatus),

                //Cdb backup operation 
                typeof(CdbStartOperationStatus),
                typeof(CdbEndOperationStatus),
                typeof(CdbProgressOperationStatus),

                //VSS backup operation 
                typeof(VssEndOperationStatus),
                typeof(VssProgressOperationStatus),
                typeof(VssStartOperationStatus),
                typeof(VssSubmitOperationsOperationStatus)
            };
        }
    }
}
