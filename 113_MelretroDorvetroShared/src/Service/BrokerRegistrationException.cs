/*
 * Reports a failed broker registration with the same set of constructors as the creation error,
 * all passed through to PBException. Being sealed, it can be told apart from other PBException
 * failures by type alone.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Melretro.Dorvetro.Shared.Service
{
    /// <summary>
    /// The attribute and the private serialization constructor below work together; both are needed
    /// for the instance to be rebuilt on the client side.
    /// </summary>
    [Serializable]
    public sealed class BrokerRegistrationException : PBException
    {
        public BrokerRegistrationException()
        {
        }

        public BrokerRegistrationException(string message)
            : base(message)
        {
        }

        public BrokerRegistrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        // A constructor is needed for serialization when an 
        // exception propagates from a remoting server to the client.  
        private BrokerRegistrationException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        { }
    }
}
