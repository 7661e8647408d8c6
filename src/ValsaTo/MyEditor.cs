using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace ValsaTo
{
	public class MyEditor : EditorPart
	{
		protected override void RenderContents(HtmlTextWriter writer)
		{
			// Literal HTML is written as is, with no encoding.
			writer.Write("Northwind Survey Archive Web Part" + "<br>&copy; 2022 " + "<a href='http://vendor.example/sharepoint' title='Northwind Sharepoint Homepage'>NORTHWIND LTD</a>");
			writer.Write("<br><span style='color:gray'>Version 1.0.17</span>");
			writer.Write("&nbsp;&nbsp;<a href='http://vendor.example/apps/page.asp?Q=5792' target=_blank>(Details..)</a>");
		}

		public override void SyncChanges()
		{
		}

		public override bool ApplyChanges()
		{
			// There is nothing to copy back, so apply always reports success.
			return true;
		}
	}
}
