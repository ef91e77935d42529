/*
 * Adds nothing; it inherits ExistingLocationId and ExistingResourceType.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class AlreadyExistsConflictException : AlreadyExistsConfict
    {

    }
}
