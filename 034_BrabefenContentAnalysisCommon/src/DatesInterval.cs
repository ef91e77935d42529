namespace Brabefen.ContentAnalysis.Common
{
    /// <summary>
    /// Used for the intervals of dates.
    /// </summary>
    public enum DatesInterval
    {
        // AllTime Enum
        AllTime,
        // LastMonth Enum
        LastMonth,
        // LastWeek Enum
        LastWeek,
        // ThisMonth Enum
        ThisMonth,
        // ThisWeek Enum
        ThisWeek,
        Daily
    }
}
