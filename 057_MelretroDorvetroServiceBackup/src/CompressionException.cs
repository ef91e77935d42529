/*
 * Exception thrown for compression failures. It carries a message and an optional inner exception,
 * and it can be serialized through the private serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup
{
    [Serializable]
    internal sealed class CompressionException : PBException
    {
        #region Constructors
        public CompressionException(string message)
            : base( message )
        {
        }

        public CompressionException(string message, Exception innerException)
            : base( message, innerException )
        {
        }

        /// <summary>
        /// Used by the serialization formatter when the exception is rebuilt, for example after
        /// crossing a boundary.
        /// </summary>
        private CompressionException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
        #endregion
    }
}
