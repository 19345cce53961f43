// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using SPListViewWebPart = Microsoft.SharePoint.WebPartPages.ListViewWebPart;

namespace Zalvetra.Example.Pages
{
	/// <summary>
	/// The web part pages the host keeps in memory (SharePoint keeps them in the content database): per page url the parts
	/// in its zone with their personalized property values. List view pages start with the list's ListViewWebPart;
	/// the declared pages under SitePages start with one project part each (LookupFilter.aspx also with the Employees view,
	/// connected to it). In edit mode parts can be added from the gallery (the project's web part classes), removed, and
	/// edited in the tool pane (the part's editor parts and its [WebBrowsable] properties).
	/// </summary>
	public static class WebPartPages
	{
		public class PartEntry
		{
			public string Id;
			public string TypeName;
			public string List;
			public Dictionary<string, object> Properties = new Dictionary<string, object>();
		}

		public const string ListViewType = "ListViewWebPart";
		static readonly Dictionary<string, List<PartEntry>> pages = new Dictionary<string, List<PartEntry>>(StringComparer.OrdinalIgnoreCase);
		static int nextId = 1;

		/// <summary>Pages the project's parts are declared on (SitePages/&lt;name&gt;, part type).</summary>
		public static readonly Dictionary<string, string> Declared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "FilterWebPart.aspx", "zalvetra.at.FilterWebpart.Webpart, zalvetra.at.FilterWebpart" },
			{ "LookupFilter.aspx", "Zalvetra.at.SharePoint.Fields.WebParts.LookupFilter.LookupFilter, Zalvetra.at.SharePoint.Fields" },
		};
		public static IEnumerable<string> PageNames { get { return Declared.Keys; } }

		/// <summary>Declared pages whose part is connected to a list view (page, list, the list's column the part's value filters).</summary>
		static readonly Dictionary<string, string[]> Connected = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "LookupFilter.aspx", new[] { "Employees", "fLookupDepartment" } },
		};

		public static List<PartEntry> GetParts(string pageUrl, bool isListView)
		{
			lock (pages)
			{
				List<PartEntry> parts;
				if (!pages.TryGetValue(pageUrl, out parts))
				{
					parts = new List<PartEntry>();
					string declared;
					if (isListView) parts.Add(new PartEntry { Id = "WebPartWPQ1", TypeName = ListViewType });
					else if (Declared.TryGetValue(pageUrl.Split('/').Last(), out declared)) parts.Add(new PartEntry { Id = "WebPartWPQ1", TypeName = declared });
					string[] connected;
					if (!isListView && Connected.TryGetValue(pageUrl.Split('/').Last(), out connected)) parts.Add(new PartEntry { Id = "WebPartWPQ2", TypeName = ListViewType, List = connected[0] });
					pages[pageUrl] = parts;
				}
				return parts;
			}
		}

		/// <summary>The gallery: public web part classes of the project's assemblies.</summary>
		public static IEnumerable<Type> Gallery
		{
			get
			{
				return AppDomain.CurrentDomain.GetAssemblies()
					.Where(a => { var n = a.GetName().Name; return n.StartsWith("Zalvetra.", StringComparison.OrdinalIgnoreCase) && n != "Zalvetra.Tests"; })
					.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
					.Where(t => t.IsPublic && !t.IsAbstract && typeof(WebPart).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
					.OrderBy(t => t.FullName);
			}
		}

		/// <summary>Builds the zone of the page: handles add/delete, creates the parts with their stored values, and the tool pane.</summary>
		public static void Build(Page page, Control container, string pageUrl, bool isListView)
		{
			var req = page.Request;
			var parts = GetParts(pageUrl, isListView);
			var editMode = req.QueryString["DisplayMode"] == "Design" || req.QueryString["ToolPaneView"] == "2";
			var selfUrl = req.RawUrl.Split('?')[0];

			if (editMode && req.QueryString["AddWebPart"] != null)
			{
				lock (pages) parts.Add(new PartEntry { Id = "WebPartWPQ" + (++nextId + 1), TypeName = req.QueryString["AddWebPart"] });
				page.Response.Redirect(selfUrl + "?DisplayMode=Design", true);
			}
			if (editMode && req.QueryString["DeleteWebPart"] != null)
			{
				lock (pages) parts.RemoveAll(p => p.Id == req.QueryString["DeleteWebPart"]);
				page.Response.Redirect(selfUrl + "?DisplayMode=Design", true);
			}

			page.ClientScript.RegisterClientScriptBlock(typeof(WebPartPages), "toolpane",
				"function ShowToolPane2Wrapper(mode, view, id) { window.location = '" + HttpUtility.JavaScriptStringEncode(selfUrl) + "?ToolPaneView=2&WebPartID=' + encodeURIComponent(id); }", true);

			var bar = new LiteralControl(editMode
				? "<p>" + A(selfUrl, "Stop editing") + " | Add a web part: " + string.Join(" ", Gallery.Select(t => A(selfUrl + "?DisplayMode=Design&AddWebPart=" + HttpUtility.UrlEncode(t.FullName + ", " + t.Assembly.GetName().Name), t.Name))) + "</p>"
				: "<p>" + A(selfUrl + "?DisplayMode=Design", "Edit page") + "</p>");
			container.Controls.Add(bar);

			var toolPaneFor = req.QueryString["ToolPaneView"] == "2" ? req.QueryString["WebPartID"] : null;
			var zone = new Panel { CssClass = "zone" };
			var created = new List<KeyValuePair<PartEntry, Control>>();
			foreach (var entry in parts.ToList())
			{
				var control = Create(entry);
				if (control == null) { zone.Controls.Add(new LiteralControl("<div class=\"error\">Web part type not found: " + H(entry.TypeName) + "</div>")); continue; }
				var title = control is WebPart && !string.IsNullOrEmpty(((WebPart)control).Title) ? ((WebPart)control).Title : control.GetType().Name;
				zone.Controls.Add(new LiteralControl("<div class=\"part-title\">" + H(title) + (editMode
					? " &nbsp; " + A(selfUrl + "?ToolPaneView=2&WebPartID=" + entry.Id, "Edit Web Part") + " | " + A(selfUrl + "?DisplayMode=Design&DeleteWebPart=" + entry.Id, "Delete")
					: "") + "</div>"));
				created.Add(new KeyValuePair<PartEntry, Control>(entry, control));
				zone.Controls.Add(control);
			}
			zone.SetRenderMethodDelegate(RenderZone);
			string[] connection;
			if (!isListView && Connected.TryGetValue(pageUrl.Split('/').Last(), out connection) && created.Count(c => c.Key.Id == "WebPartWPQ1" || c.Key.Id == "WebPartWPQ2") == 2)
				WebPartManager.GetCurrentWebPartManager(page).StaticConnections.Add(new WebPartConnection { ProviderID = "WebPartWPQ1", ConsumerID = "WebPartWPQ2",
					Transformers = { new TransformableFilterValuesToFilterValuesTransformer { MappedConsumerParameterName = connection[1] } } });
			container.Controls.Add(zone);
			// the tool pane (parts may set their own ID in OnInit, which ran as the zone joined the page)
			var edited = created.FirstOrDefault(c => toolPaneFor != null && c.Value is WebPart && (c.Key.Id == toolPaneFor || c.Value.ID == toolPaneFor));
			if (edited.Value != null) container.Controls.AddAt(container.Controls.IndexOf(zone), new ToolPane((WebPart)edited.Value, edited.Key, selfUrl));
		}

		static readonly MethodInfo renderContents = typeof(System.Web.UI.WebControls.WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>Renders the zone's parts. A part built on ASP.NET's own WebPart gets its tag written here: Mono's WebPart
		/// throws when it renders its own tag (Direction is not implemented there).</summary>
		static void RenderZone(HtmlTextWriter writer, Control zone)
		{
			foreach (Control child in zone.Controls)
			{
				if (child is WebPart && !(child is Microsoft.SharePoint.WebPartPages.WebPart))
				{
					if (!child.Visible) continue;
					writer.AddAttribute(HtmlTextWriterAttribute.Id, child.ClientID);
					writer.RenderBeginTag(HtmlTextWriterTag.Div);
					renderContents.Invoke(child, new object[] { writer });
					writer.RenderEndTag();
				}
				else child.RenderControl(writer);
			}
		}

		static Control Create(PartEntry entry)
		{
			Control control;
			if (entry.TypeName == ListViewType)
			{
				var ctx = SPContext.Current;
				var list = entry.List == null ? ctx.List : ctx.Web.Lists[entry.List];
				var view = entry.List == null ? ctx.View : list.DefaultView;
				control = new SPListViewWebPart { ListName = list.ID.ToString("B").ToUpper(), ViewGuid = view.ID.ToString("B").ToUpper(), Title = list.Title + ": " + view.Title };
			}
			else
			{
				var type = Type.GetType(entry.TypeName, false);
				if (type == null) return null;
				control = MonoParts.ShareControls((Control)Activator.CreateInstance(type));
			}
			control.ID = entry.Id;
			foreach (var p in entry.Properties)
			{
				var prop = control.GetType().GetProperty(p.Key);
				if (prop != null && prop.CanWrite) prop.SetValue(control, p.Value, null);
			}
			return control;
		}

		/// <summary>Properties the tool pane shows and the page stores: public read/write [WebBrowsable] or [Personalizable] ones.</summary>
		internal static IEnumerable<PropertyInfo> StoredProperties(Type type)
		{
			return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
				&& (Browsable(p) || p.GetCustomAttributes(typeof(PersonalizableAttribute), true).Cast<PersonalizableAttribute>().Any(a => a.IsPersonalizable)));
		}

		internal static bool Browsable(PropertyInfo p)
		{
			return p.GetCustomAttributes(typeof(WebBrowsableAttribute), true).Cast<WebBrowsableAttribute>().Any(a => a.Browsable);
		}

		internal static void Save(WebPart part, PartEntry entry)
		{
			lock (pages)
				foreach (var p in StoredProperties(part.GetType()))
					entry.Properties[p.Name] = p.GetValue(part, null);
		}

		static string H(string s) { return HttpUtility.HtmlEncode(s); }
		static string A(string url, string text) { return "<a href=\"" + H(url) + "\">" + H(text) + "</a>"; }
	}
}
