/*
 * Thrown for messages that are too large; it keeps the text and the inner exception it was given.
 */
using Brabefen.Cloud.Messaging;
using System;

namespace Brabefen.Cloud.Messaging
{
    public class MessageTooLargeException : Exception
    {
        private string _msg;
        private Exception _inner;

        public MessageTooLargeException(string msg) : this(msg, null) { }

        public MessageTooLargeException(string msg, Exception inner) : base(msg, inner)
        {
            _msg = msg;
            _inner = inner;
        }

        public override string Message => _msg;

        /// <summary>
        /// This hides the base InnerException rather than overriding it, and returns the same inner
        /// exception that is passed to the base.
        /// </summary>
        public Exception InnerException => _inner;
    }
}
