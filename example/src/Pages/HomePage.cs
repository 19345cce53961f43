// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>The web's home: its lists (with view, new item and settings links), its sub sites and web part pages.</summary>
	public class HomePage : HostPage
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var web = Web;
			Title = web.Title;
			Html("<h1>" + H(web.Title) + "</h1>");
			if (!string.IsNullOrEmpty(web.WebTemplate)) Html("<p>Web template: " + H(web.WebTemplate) + "#" + web.Configuration + "</p>");

			Html("<h2>Lists</h2><table class=\"grid\"><tr><th>List</th><th>Items</th><th></th></tr>");
			foreach (var list in web.Lists.Cast<SPList>().Where(l => !l.Hidden).OrderBy(l => l.Title))
				Html("<tr><td>" + A(list.DefaultViewUrl, list.Title) + "</td><td>" + list.Items.Count + "</td><td>"
					+ A(list.DefaultNewFormUrl, "New item") + " | " + A(LayoutsUrl(web, "listedit.aspx?List=" + list.ID.ToString("B")), "List settings") + "</td></tr>");
			Html("</table>");

			Html("<h2>Sites</h2><ul>");
			foreach (SPWeb sub in web.Webs) Html("<li>" + A(sub.ServerRelativeUrl.TrimEnd('/') + "/", sub.Title) + "</li>");
			Html("<li>" + A(LayoutsUrl(web, "newsbweb.aspx"), "Create site") + "</li></ul>");

			Html("<h2>Web part pages</h2><ul>");
			foreach (var page in WebPartPages.PageNames) Html("<li>" + A(web.ServerRelativeUrl.TrimEnd('/') + "/SitePages/" + page, page) + "</li>");
			Html("</ul>");
		}
	}
}
