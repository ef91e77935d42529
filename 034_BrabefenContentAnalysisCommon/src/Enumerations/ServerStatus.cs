/*
 * Server states with explicit values; NeedUpdate is 4 although it is declared late, and Stopped is
 * an alias of InActive at 0.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum ServerStatus
    {
        InActive = 0,
        Active = 1,
        Paused = 2,
        Dead = 3,
        NeedsToRestart = 5,
        NotInitialized = 6,
        Reloading = 7,
        Free = 8,
        NeedUpdate = 4,
        Stopped = InActive
    }
}
