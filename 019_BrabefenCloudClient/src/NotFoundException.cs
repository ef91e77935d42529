/*
 * Exception whose two constructors pass the message, and optionally an inner exception, straight
 * to ApplicationException.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public class NotFoundException : ApplicationException
    {
        public NotFoundException(string message) : base(message)
        {
        }

        public NotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
