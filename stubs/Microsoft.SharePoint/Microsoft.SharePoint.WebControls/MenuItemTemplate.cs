// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An entry of a menu (such as Site Actions): rendered as a link to its URL (~site and ~sitecollection resolved).</summary>
    public class MenuItemTemplate : Control
    {
        public string ClientOnClickNavigateUrl { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Sequence { get; set; }
        public string Text { get; set; }
        public string Title { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Microsoft.SharePoint.Utilities.SPUtility.GetServerRelativeUrlFromPrefixedUrl(ClientOnClickNavigateUrl ?? string.Empty));
            writer.AddAttribute(HtmlTextWriterAttribute.Title, Description ?? Title ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            if (!string.IsNullOrEmpty(ImageUrl))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
            }
            writer.WriteEncodedText(Text ?? string.Empty);
            writer.RenderEndTag();
        }
    }
}
