/*
 * Platform exception with a parameterless constructor and a message constructor; no inner
 * exception can be attached.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class EmailConfirmationRequiredException : PlatformException
    {
        public EmailConfirmationRequiredException()
        {
        }

        public EmailConfirmationRequiredException(string message) : base(message)
        {
        }
    }
}
