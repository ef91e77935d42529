/*
 * Platform exception for exceeding a file limit, with only parameterless and message constructors.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class FileLimitExceededException : PlatformException
    {
        public FileLimitExceededException()
            : base()
        {
        }

        public FileLimitExceededException(string message)
            : base(message)
        {
        }
    }
}
