// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>Base of the host's pages: the body place holder and small html helpers.</summary>
	public class HostPage : Page
	{
		protected PlaceHolder Body;

		protected SPContext Ctx { get { return SPContext.Current; } }
		protected SPWeb Web { get { return SPContext.Current.Web; } }

		protected static string H(object text) { return HttpUtility.HtmlEncode(Convert.ToString(text)); }
		protected static string A(string url, string text) { return "<a href=\"" + H(url) + "\">" + H(text) + "</a>"; }
		protected static string LayoutsUrl(SPWeb web, string page) { return web.ServerRelativeUrl.TrimEnd('/') + "/_layouts/" + page; }

		protected void Html(string html) { Body.Controls.Add(new LiteralControl(html)); }
		protected T Add<T>(T control) where T : Control { Body.Controls.Add(control); return control; }
	}
}
