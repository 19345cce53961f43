// Plain in-memory stand-in for SharePoint (not SharePoint): web part manager and display modes (missing from Mono's System.Web), web parts, list view web part.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebPartPages
{
	/// <summary>A display mode of a web part page (Browse, Edit).</summary>
	public partial class WebPartDisplayMode
	{
		public WebPartDisplayMode(string name, bool allowPageDesign)
		{
			Name = name;
			AllowPageDesign = allowPageDesign;
		}

		public string Name { get; }
		public bool AllowPageDesign { get; }
	}

	/// <summary>The page's web part manager: registers itself on the page and holds the page's display mode (Browse unless set).</summary>
	public partial class WebPartManager : Control
	{
		public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse", false);
		public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit", true);

		public WebPartDisplayMode DisplayMode { get; set; } = BrowseDisplayMode;

		public static WebPartManager GetCurrentWebPartManager(Page page)
		{
			return page == null ? null : page.Items[typeof(WebPartManager)] as WebPartManager;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Page.Items[typeof(WebPartManager)] = this;
		}
	}

	/// <summary>SharePoint's web part manager; the page is in edit mode when its URL has DisplayMode=Design or ToolPaneView.</summary>
	public partial class SPWebPartManager : WebPartManager
	{
		public WebPartDisplayMode GetDisplayMode()
		{
			return DisplayMode;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var query = Page.Request.QueryString;
			if (query["DisplayMode"] == "Design" || query["ToolPaneView"] != null) DisplayMode = EditDisplayMode;
		}
	}

	/// <summary>
	/// SharePoint's web part: an ASP.NET web part with a StorageKey (stable per page and control) written as the WebPartID
	/// attribute of its element. It counts as standalone only on a page without a web part manager.
	/// </summary>
	public partial class WebPart : System.Web.UI.WebControls.WebParts.WebPart
	{
		public Guid StorageKey
		{
			get
			{
				var key = (Page != null ? Page.Request.Path : "") + "|" + UniqueID;
				using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
			}
		}

		public new bool IsStandalone
		{
			get { return WebPartManager.GetCurrentWebPartManager(Page) == null; }
		}

		static readonly System.Reflection.FieldInfo ControlsField = typeof(Control).GetField("_controls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

		/// <summary>
		/// The part's own child controls. Mono's Part.Controls hands out a collection of its own that nothing renders,
		/// so this returns the collection Control keeps (which rendering, events and FindControl use).
		/// </summary>
		public override ControlCollection Controls
		{
			get
			{
				if (ControlsField == null) return base.Controls;
				var controls = (ControlCollection)ControlsField.GetValue(this);
				if (controls == null)
				{
					controls = CreateControlCollection();
					ControlsField.SetValue(this, controls);
				}
				return controls;
			}
		}

		/// <summary>Mono's WebPart does not implement Direction, which rendering reads.</summary>
		public override System.Web.UI.WebControls.ContentDirection Direction
		{
			get { return System.Web.UI.WebControls.ContentDirection.NotSet; }
			set { }
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			base.AddAttributesToRender(writer);
			writer.AddAttribute("WebPartID", StorageKey.ToString());
		}
	}

	/// <summary>
	/// Shows a list view: ListName and ViewGuid ("{GUID}") name the list and view; ListViewXml is the view's definition
	/// (&lt;View&gt; with Query, ViewFields, RowLimit and Toolbar children, no XML declaration), which callers may rewrite.
	/// It renders the items its Query, RowLimit and Scope select as an HTML table of its ViewFields.
	/// </summary>
	public partial class ListViewWebPart : WebPart
	{
		string listViewXml;

		public string ListName { get; set; }
		public string ViewGuid { get; set; }

		public string ListViewXml
		{
			get
			{
				if (listViewXml == null) listViewXml = BuildViewXml();
				return listViewXml;
			}
			set
			{
				// Kept without an XML declaration, so the root element is the document's first child.
				listViewXml = string.IsNullOrEmpty(value) ? null : XElement.Parse(value).ToString(SaveOptions.DisableFormatting);
			}
		}

		SPList List
		{
			get { return SPContext.Current.Web.Lists[new Guid(ListName)]; }
		}

		string BuildViewXml()
		{
			var list = List;
			var view = string.IsNullOrEmpty(ViewGuid) ? list.DefaultView : list.Views[new Guid(ViewGuid)];
			var root = new XElement("View", new XAttribute("Name", view.ID.ToString("B").ToUpperInvariant()), new XAttribute("DisplayName", view.Title ?? ""), new XAttribute("Type", "HTML"));
			if (view.Scope != SPViewScope.Default) root.Add(new XAttribute("Scope", view.Scope.ToString()));
			root.Add(XElement.Parse("<Query>" + (view.Query ?? "") + "</Query>"));
			root.Add(new XElement("ViewFields", view.ViewFields.Cast<string>().Select(f => new XElement("FieldRef", new XAttribute("Name", f)))));
			root.Add(new XElement("RowLimit", new XAttribute("Paged", view.Paged ? "TRUE" : "FALSE"), view.RowLimit.ToString(CultureInfo.InvariantCulture)));
			root.Add(new XElement("Toolbar", new XAttribute("Type", "Standard")));
			return root.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>The HTML the web part shows.</summary>
		public string GetDesignTimeHtml()
		{
			using (var sw = new StringWriter(CultureInfo.InvariantCulture))
			{
				using (var w = new HtmlTextWriter(sw)) RenderView(w);
				return sw.ToString();
			}
		}

		/// <summary>SharePoint's paging links post the page's form to the other page's url (so a filter on the page stays): SubmitFormPost.</summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Page.ClientScript.RegisterClientScriptBlock(typeof(ListViewWebPart), "SubmitFormPost",
				"if (typeof SubmitFormPost == 'undefined') SubmitFormPost = function (url) { var f = document.forms[0]; f.action = url; f.submit(); };", true);
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			RenderView(writer);
		}

		void RenderView(HtmlTextWriter w)
		{
			var list = List;
			var view = XElement.Parse(ListViewXml);
			var query = new SPQuery();
			var queryEl = view.Element("Query");
			if (queryEl != null) query.Query = string.Concat(queryEl.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
			uint rowLimit = 0;
			var rowLimitEl = view.Element("RowLimit");
			if (rowLimitEl != null && uint.TryParse(rowLimitEl.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rowLimit) && rowLimit > 0) query.RowLimit = rowLimit;
			// a paged view shows RowLimit rows from SharePoint's paging parameter PageFirstRow (1-based) on, with links to the other pages
			var paged = query.RowLimit > 0 && string.Equals((string)rowLimitEl.Attribute("Paged"), "TRUE", StringComparison.OrdinalIgnoreCase);
			int first, shown = 0;
			if (Page == null || !int.TryParse(Page.Request.QueryString["PageFirstRow"], NumberStyles.Integer, CultureInfo.InvariantCulture, out first) || first < 1) first = 1;
			if (paged) query.RowLimit = 0;
			var scope = (string)view.Attribute("Scope");
			if (!string.IsNullOrEmpty(scope)) query.ViewAttributes = "Scope=\"" + scope + "\"";
			var fieldNames = view.Element("ViewFields") == null ? new string[0] : view.Element("ViewFields").Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToArray();
			var items = list.GetItems(query);

			w.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listviewtable");
			w.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
			w.RenderBeginTag(HtmlTextWriterTag.Table);
			w.AddAttribute(HtmlTextWriterAttribute.Class, "ms-viewheadertr");
			w.RenderBeginTag(HtmlTextWriterTag.Tr);
			foreach (var name in fieldNames)
			{
				w.RenderBeginTag(HtmlTextWriterTag.Th);
				w.WriteEncodedText(HeaderOf(list, name));
				w.RenderEndTag();
			}
			w.RenderEndTag();
			var source = Page != null ? Page.Request.RawUrl : list.DefaultViewUrl;
			foreach (SPListItem item in items)
			{
				if (!Shows(list, item)) continue;
				if (paged && ++shown < first) continue;
				if (paged && shown >= first + rowLimit) break;
				w.RenderBeginTag(HtmlTextWriterTag.Tr);
				foreach (var name in fieldNames)
				{
					w.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vb2");
					w.RenderBeginTag(HtmlTextWriterTag.Td);
					w.Write(CellHtml(list, item, name, source));
					w.RenderEndTag();
				}
				w.RenderEndTag();
			}
			w.RenderEndTag();
			if (items.Count == 0) w.Write("<p class=\"ms-vb\">There are no items to show in this view.</p>");
			if (paged && (first > 1 || shown >= first + rowLimit))
			{
				w.Write("<table class=\"ms-bottompaging\"><tr><td class=\"ms-paging\">");
				if (first > 1) w.Write(PagingLink(view, Math.Max(1, first - (int)rowLimit), "&lt; Previous") + " ");
				w.Write(first.ToString(CultureInfo.InvariantCulture) + " - " + Math.Min(shown, first + (int)rowLimit - 1).ToString(CultureInfo.InvariantCulture));
				if (shown >= first + rowLimit) w.Write(" " + PagingLink(view, first + (int)rowLimit, "Next &gt;"));
				w.Write("</td></tr></table>");
			}
		}

		/// <summary>A link to the view's page that starts at row pageFirstRow: this page's url with Paged=TRUE, PageFirstRow and View.</summary>
		string PagingLink(XElement view, int pageFirstRow, string text)
		{
			var query = HttpUtility.ParseQueryString(Page.Request.Url.Query);
			query.Remove("Paged");
			query.Remove("PageFirstRow");
			query.Remove("View");
			var url = Page.Request.Path + "?" + (query.Count > 0 ? query + "&" : "") + "Paged=TRUE&PageFirstRow=" + pageFirstRow.ToString(CultureInfo.InvariantCulture)
				+ "&View=" + HttpUtility.UrlEncode(ViewGuid ?? (string)view.Attribute("Name"));
			return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" onclick=\"SubmitFormPost(" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(url, true)) + "); return false;\">" + text + "</a>";
		}

		static SPField FieldOf(SPList list, string internalName)
		{
			return list.Fields.Cast<SPField>().FirstOrDefault(f => f.InternalName == internalName);
		}

		static bool IsTitleLink(string name)
		{
			return name == "LinkTitle" || name == "LinkTitleNoMenu" || name == "LinkFilename" || name == "LinkFilenameNoMenu";
		}

		static string HeaderOf(SPList list, string name)
		{
			if (name == "LinkFilename" || name == "LinkFilenameNoMenu") return "Name";
			var field = FieldOf(list, IsTitleLink(name) ? "Title" : name) ?? FieldOf(list, name);
			return field == null ? name : field.Title;
		}

		static string CellHtml(SPList list, SPListItem item, string name, string source)
		{
			if (IsTitleLink(name))
			{
				var text = name.StartsWith("LinkFilename", StringComparison.Ordinal) ? item.Name : item.Title;
				var url = list.DefaultDisplayFormUrl + "?ID=" + item.ID.ToString(CultureInfo.InvariantCulture) + "&Source=" + HttpUtility.UrlEncode(source);
				return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + HttpUtility.HtmlEncode(string.IsNullOrEmpty(text) ? "(no title)" : text) + "</a>";
			}
			if (name == "Edit")
			{
				var url = list.DefaultEditFormUrl + "?ID=" + item.ID.ToString(CultureInfo.InvariantCulture) + "&Source=" + HttpUtility.UrlEncode(source);
				return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">Edit</a>";
			}
			var field = FieldOf(list, name);
			return field == null ? "" : field.GetFieldValueAsHtml(item[name]);
		}
	}
}
