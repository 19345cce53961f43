// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>A list view page (Lists/&lt;list&gt;/AllItems.aspx or another view): a web part page whose zone starts with
	/// the list's ListViewWebPart for this view.</summary>
	public class ViewPage : HostPage
	{
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var list = Ctx.List;
			var web = Web;
			Title = list.Title;
			Html("<h1>" + H(list.Title) + "</h1><p>" + A(list.DefaultNewFormUrl + "?Source=" + Uri.EscapeDataString(Request.RawUrl.Split('?')[0]), "New item")
				+ " | " + A(LayoutsUrl(web, "listedit.aspx?List=" + list.ID.ToString("B")), "List settings") + " | Views: "
				+ string.Join(" ", list.Views.Cast<SPView>().Where(v => !v.Hidden && !v.PersonalView).Select(v => v.ID == Ctx.View.ID ? "<b>" + H(v.Title) + "</b>" : A(v.ServerRelativeUrl, v.Title))) + "</p>");
			WebPartPages.Build(this, Body, Ctx.View.ServerRelativeUrl, true);
		}
	}

	/// <summary>A web part page under SitePages (the ones the project's parts are declared on).</summary>
	public class WebPartPage : HostPage
	{
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var url = Request.RawUrl.Split('?')[0];
			var name = url.Split('/').Last();
			if (!WebPartPages.Declared.ContainsKey(name)) { Response.StatusCode = 404; Html("<p>Page not found.</p>"); return; }
			Title = name;
			Html("<h1>" + H(name) + "</h1>");
			WebPartPages.Build(this, Body, url, false);
		}
	}
}
