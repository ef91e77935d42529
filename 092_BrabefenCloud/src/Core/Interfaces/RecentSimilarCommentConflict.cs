/*
 * Conflict carrying a free-text Detail and no message constructor.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class RecentSimilarCommentConflict : CloudConfictException
    {
        public string Detail { get; set; }
    }
}
