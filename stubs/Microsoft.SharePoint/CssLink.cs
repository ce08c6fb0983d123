// Stand-in for SharePoint's Microsoft.SharePoint.WebControls.CssLink (SharePoint can't be had here):
// renders a stylesheet link to DefaultUrl.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class CssLink : Control
    {
        public string DefaultUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, ResolveUrl(DefaultUrl));
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }
}
