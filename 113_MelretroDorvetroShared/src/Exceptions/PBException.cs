// Base exceptions of the product; written from the classes that derive from them.
using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared
{
    [Serializable]
    public class PBException : Exception
    {
        public PBException() { }
        public PBException(string message) : base(message) { }
        public PBException(string message, Exception innerException) : base(message, innerException) { }
        protected PBException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class PBApplicationException : PBException
    {
        public PBApplicationException() { }
        public PBApplicationException(string message) : base(message) { }
        public PBApplicationException(string message, Exception innerException) : base(message, innerException) { }
        protected PBApplicationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
