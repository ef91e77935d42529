/*
 * Has only a message constructor, so a message is always required.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ApplicationImpersonationException : PlatformException
    {
        public ApplicationImpersonationException(string errorMessage)
            : base(errorMessage){}
    }
}
