// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Web.UI;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>/_layouts/listform.aspx?PageType=4&amp;ListId={id}&amp;ID=n: redirects to the list's form of that page type.</summary>
	public class ListFormRedirectPage : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var list = SPContext.Current.List;
			var type = (PAGETYPE)int.Parse(Request.QueryString["PageType"] ?? "4");
			var form = list.Forms[type] ?? list.Forms[PAGETYPE.PAGE_DISPLAYFORM];
			Response.Redirect(form.ServerRelativeUrl + (Request.QueryString["ID"] != null ? "?ID=" + Request.QueryString["ID"] : ""), false);
		}
	}
}
