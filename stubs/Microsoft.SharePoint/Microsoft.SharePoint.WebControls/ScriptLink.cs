// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Registers a script file of _layouts with a page: rendered as a script element.</summary>
    public class ScriptLink : Control
    {
        public string Name { get; set; }
        public bool Localizable { get; set; }

        public static void Register(Page page, string name, bool localizable)
        {
            page.Controls.Add(new ScriptLink { Name = name, Localizable = localizable });
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/" + Name);
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            writer.RenderEndTag();
        }
    }

    /// <summary>Registers a style sheet with a page: rendered as a link element.</summary>
    public class CssRegistration : Control
    {
        public string Name { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Name ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }
}
