/*
 * Gives shadow copy timeouts their own exception type, which code that catches PBException also
 * catches; every constructor passes its arguments on to PBException.
 */
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    [Serializable]
    public class VssTimeoutException : PBException
    {
        public VssTimeoutException() { }

        public VssTimeoutException(string message) : base(message) { }

        public VssTimeoutException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Used when a serialized instance is read back; PBException restores the stored state.
        /// </summary>
        protected VssTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
