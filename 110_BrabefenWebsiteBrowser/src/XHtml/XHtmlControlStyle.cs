/*
 * Two control styles, where XML is 0 and XHTML is 1.
 */
namespace Brabefen.Website.Browser.XHtml
{
    public enum XHtmlControlStyle
    {
        XML,
        XHTML
    }
}
