// Stand-in for SharePoint's Microsoft.SharePoint.WebPartPages.WebPartZone (SharePoint can't be had here):
// holds the web parts declared in it and renders each part's child controls in its place, as SharePoint's
// zone renders a part's content inside its chrome. Mono has no WebPartZone, and rendering a WebPart itself
// throws there (WebPart.Direction is not implemented).
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control part in Controls)
                foreach (Control child in part.Controls)
                    child.RenderControl(writer);
        }
    }
}
