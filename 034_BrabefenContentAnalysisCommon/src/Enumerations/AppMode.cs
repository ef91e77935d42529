/*
 * Selects the application's run mode: Default is 0, then Cloud and OnPrem.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum AppMode
    {
        Default = 0,
        Cloud = 1,
        OnPrem = 2
    }
}
