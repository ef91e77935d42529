/*
 * Signals that a broker instance could not be created. It is sealed, so handlers catch it by this
 * exact type. It offers the usual exception constructors, and each one passes its arguments
 * straight to PBException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Melretro.Dorvetro.Shared.Service
{
    [Serializable]
    public sealed class BrokerInstanceCreateException : PBException
    {
        public BrokerInstanceCreateException()
        {
        }

        public BrokerInstanceCreateException(string message)
            : base(message)
        {
            
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its own message and stack trace stay
        /// reachable from whoever catches this.
        /// </summary>
        public BrokerInstanceCreateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        // A constructor is needed for serialization when an 
        // exception propagates from a remoting server to the client.  
        private BrokerInstanceCreateException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        { }
    }
}
