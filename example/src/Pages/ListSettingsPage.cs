// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>List settings (/_layouts/listedit.aspx?List={id}): the list's columns, content types and views, and "Create column".</summary>
	public class ListSettingsPage : HostPage
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var list = Ctx.List;
			Title = "List settings: " + list.Title;
			Html("<h1>" + A(list.DefaultViewUrl, list.Title) + " &gt; List Settings</h1>");
			Html("<h2>Columns</h2><table class=\"grid\"><tr><th>Column (click to edit)</th><th>Type</th><th>Internal name</th><th>Required</th></tr>");
			foreach (SPField f in list.Fields)
				if (!f.Hidden && !f.ReadOnlyField && f.InternalName != "ContentType")
					Html("<tr><td>" + A(LayoutsUrl(Web, "fldnew.aspx?List=" + list.ID.ToString("B") + "&Field=" + Uri.EscapeDataString(f.InternalName)), f.Title) + "</td><td>" + H(f.TypeAsString) + "</td><td>" + H(f.InternalName) + "</td><td>" + (f.Required ? "Yes" : "") + "</td></tr>");
			Html("</table><p>" + A(LayoutsUrl(Web, "fldnew.aspx?List=" + list.ID.ToString("B")), "Create column") + "</p>");
			Html("<h2>Content types</h2><ul>");
			foreach (SPContentType ct in list.ContentTypes) Html("<li>" + H(ct.Name) + " (" + H(ct.Id) + ")</li>");
			Html("</ul><h2>Views</h2><ul>");
			foreach (SPView v in list.Views) if (!v.Hidden) Html("<li>" + A(v.ServerRelativeUrl, v.Title) + "</li>");
			Html("</ul>");
		}
	}
}
