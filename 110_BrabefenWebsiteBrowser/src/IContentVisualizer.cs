/*
 * Content display modes and a contract for loading content by URL or string.
 */
namespace Brabefen.Website.Browser
{
	public enum VisualizeMode
	{
		Text,
		Rendered,
		XHtml,
		Xml
	}

	public interface IContentVisualizer
	{
		void LoadURL(string sURL);
		void LoadContent(string sContent);
	}
}
