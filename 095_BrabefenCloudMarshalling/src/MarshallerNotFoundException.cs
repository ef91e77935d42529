/*
 * Defines a distinct exception type, adding no state, that callers can catch apart from other
 * exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Marshalling {
    public class MarshallerNotFoundException : Exception {
        public MarshallerNotFoundException() { }
        public MarshallerNotFoundException(string message) : base(message) { }
        public MarshallerNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }
        /// <summary>
        /// Lets formatter-based serialization rebuild the exception from stored SerializationInfo.
        /// </summary>
        protected MarshallerNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
