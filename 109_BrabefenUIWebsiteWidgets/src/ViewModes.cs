namespace Brabefen.UI.Website.Widgets
{
    /// <summary>How the content viewer lays out its frames: one, or two side by side or one above the other.</summary>
    public enum ViewMode
    {
        SinglePane,
        SplitHorizontal,
        SplitVertical
    }

    /// <summary>Which frames the content view toggler shows.</summary>
    public enum BrowserViewMode
    {
        Frame1,
        Frame2,
        Split
    }
}
