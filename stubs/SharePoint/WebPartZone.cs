// Stand-in for SharePoint's WebPartZone with the chrome and tool pane around its parts. Mono's System.Web has no zone,
// and its WebPart can neither render itself nor hand over editor parts, so RenderContents and CreateEditorParts are called through reflection.
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    [ParseChildren(false)]
    public class WebPartZone : Control
    {
        private static MethodInfo _RenderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // SharePoint pages always carry __doPostBack
            Page.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                writer.Write("<div class='ms-webpart-chrome'><h2 class='ms-webpart-titleText'>" + HttpUtility.HtmlEncode(part.Title) + "</h2>");
                _RenderContents.Invoke(part, new object[] { writer });
                if (Page.Request.QueryString["ToolPaneView"] == "2")
                {
                    EditorPartCollection editorParts = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
                    foreach (EditorPart editorPart in editorParts)
                    {
                        writer.Write("<div class='ms-ToolPaneBody'>");
                        _RenderContents.Invoke(editorPart, new object[] { writer });
                        writer.Write("</div>");
                    }
                }
                writer.Write("</div>");
            }
        }
    }
}
