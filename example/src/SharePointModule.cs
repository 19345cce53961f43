// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example
{
	/// <summary>
	/// Maps SharePoint's urls to the host's pages and sets SPContext.Current (web, list, view, item, form mode) for the request:
	/// &lt;web&gt;/ and default.aspx → home, &lt;list&gt;/AllItems.aspx (any view) → list view, &lt;list&gt;/NewForm|EditForm|DispForm.aspx → form,
	/// &lt;web&gt;/SitePages/*.aspx → web part page, &lt;web&gt;/_layouts/... → the _layouts files in the web's context.
	/// </summary>
	public class SharePointModule : IHttpModule
	{
		const string OriginalPathKey = "Zalvetra.Example.OriginalPath";

		public void Init(HttpApplication app)
		{
			app.BeginRequest += (s, e) => Map(((HttpApplication)s).Context);
			// once the page is chosen, the request shows its own url again (forms post back to it, code reads it)
			app.PostMapRequestHandler += (s, e) =>
			{
				var http = ((HttpApplication)s).Context;
				var original = http.Items[OriginalPathKey] as string;
				if (original == null) return;
				http.RewritePath(original, "", http.Request.QueryString.Count > 0 ? http.Request.Url.Query.Substring(1) : "", false);
				// and the page sits at that url, so its relative links (href="#") stay as they are, not resolved against the host page's folder
				var page = http.Handler as System.Web.UI.Page;
				if (page != null) page.AppRelativeVirtualPath = VirtualPathUtility.ToAppRelative(original);
			};
		}

		public void Dispose() { }

		static void Map(HttpContext http)
		{
			var path = http.Request.Path;
			var site = Host.Site;
			if (site == null) return;

			// the web: the longest web url the path starts with
			var web = site.AllWebs.Cast<SPWeb>()
				.Where(w => path.Equals(w.ServerRelativeUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) || path.StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(w => w.ServerRelativeUrl.Length).FirstOrDefault() ?? site.RootWeb;
			var rest = path.Substring(Math.Min(path.Length, web.ServerRelativeUrl.TrimEnd('/').Length)).TrimStart('/');
			var ctx = new SPContext(web) { IsPopUI = http.Request.QueryString["IsDlg"] == "1" };
			string target = null;

			if (rest.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("_controltemplates/", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("_host/", StringComparison.OrdinalIgnoreCase))
			{
				target = "/" + rest;
				// SharePoint's own images (gosearch.gif, blank.gif, ...) are not here: a missing one answers a blank image
				if (rest.StartsWith("_layouts/images/", StringComparison.OrdinalIgnoreCase) && (rest.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || rest.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
					&& !System.IO.File.Exists(http.Server.MapPath(target)))
				{
					http.Response.ContentType = "image/gif";
					http.Response.BinaryWrite(Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7"));
					http.ApplicationInstance.CompleteRequest();
					return;
				}
				var listId = http.Request.QueryString["List"] ?? http.Request.QueryString["ListId"];
				Guid id;
				if (listId != null && Guid.TryParse(listId, out id)) ctx.List = web.Lists[id];
				int itemId;
				if (ctx.List != null && int.TryParse(http.Request.QueryString["ID"], out itemId)) ctx.ItemId = itemId;
			}
			else if (rest == "" || rest.Equals("default.aspx", StringComparison.OrdinalIgnoreCase))
			{
				target = "/_host/home.aspx";
			}
			else if (rest.StartsWith("SitePages/", StringComparison.OrdinalIgnoreCase) && rest.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
			{
				target = "/_host/wppage.aspx";
			}
			else if (rest.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
			{
				var serverRelative = path.TrimEnd('/');
				var list = web.Lists.Cast<SPList>().Where(l => serverRelative.StartsWith(l.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(l => l.RootFolder.ServerRelativeUrl.Length).FirstOrDefault();
				if (list != null)
				{
					ctx.List = list;
					var form = list.Forms.Cast<SPForm>().FirstOrDefault(f => string.Equals(f.ServerRelativeUrl, serverRelative, StringComparison.OrdinalIgnoreCase));
					var view = list.Views.Cast<SPView>().FirstOrDefault(v => string.Equals(v.ServerRelativeUrl, serverRelative, StringComparison.OrdinalIgnoreCase));
					if (form != null)
					{
						var mode = form.Type == PAGETYPE.PAGE_NEWFORM ? SPControlMode.New : form.Type == PAGETYPE.PAGE_EDITFORM ? SPControlMode.Edit : SPControlMode.Display;
						ctx.FormContext = new SPFormContext(mode);
						int itemId;
						if (mode != SPControlMode.New && int.TryParse(http.Request.QueryString["ID"], out itemId)) ctx.ItemId = itemId;
						target = "/_host/form.aspx";
					}
					else if (view != null)
					{
						ctx.View = view;
						target = "/_host/view.aspx";
					}
				}
			}

			if (ctx.View == null && ctx.List != null)
			{
				Guid viewId;
				var v = http.Request.QueryString["View"];
				ctx.View = v != null && Guid.TryParse(v, out viewId) ? ctx.List.Views[viewId] : ctx.List.DefaultView;
			}
			SPContext.SetCurrent(ctx);
			if (target != null)
			{
				http.Items[OriginalPathKey] = path;
				var q = http.Request.Url.Query;
				http.RewritePath(target, "", q.Length > 0 ? q.Substring(1) : "", false);
			}
		}
	}
}
