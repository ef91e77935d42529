/*
 * Conflict that carries no message and no extra data.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class NameTooLongConflict : CloudConfictException
    {
        public NameTooLongConflict() : base() { }
    }
}
