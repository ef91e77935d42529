/*
 * Four view modes numbered 0 to 3, and a delegate that receives one.
 */
namespace Brabefen.Website.Browser.XHtml
{
    public enum ViewMode
    {
        HTML = 0,
        XML,
        SplitHorriz,
        SplitVert
    }

    public delegate void ViewModeChangedHandler(ViewMode mode);
}
