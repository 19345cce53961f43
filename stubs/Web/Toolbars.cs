// Plain in-memory stand-in for SharePoint (not SharePoint): ribbon, script links, toolbars, menus, links and the date picker.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
	/// <summary>The page's ribbon: registers itself on the page; TrimById records ribbon element ids that must not show.</summary>
	public partial class SPRibbon : Control
	{
		readonly List<string> trimmedIds = new List<string>();

		public static SPRibbon GetCurrent(Page page)
		{
			return page == null ? null : page.Items[typeof(SPRibbon)] as SPRibbon;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Page.Items[typeof(SPRibbon)] = this;
		}

		public void TrimById(string id)
		{
			if (!trimmedIds.Contains(id)) trimmedIds.Add(id);
		}

		/// <summary>Whether the element was trimmed (for whoever renders ribbon elements).</summary>
		public bool IsTrimmed(string id)
		{
			return trimmedIds.Contains(id);
		}
	}

	/// <summary>Registers script files with the page.</summary>
	public partial class ScriptLink : Control
	{
		/// <summary>Adds a script tag for the file: a path starting with "/" as is, otherwise under /_layouts/.</summary>
		public static void RegisterScriptAfterUI(Page page, string name, bool localizable, bool defer)
		{
			var url = name.StartsWith("/", StringComparison.Ordinal) ? name : "/_layouts/" + name;
			page.ClientScript.RegisterClientScriptBlock(typeof(ScriptLink), name,
				"<script type=\"text/javascript\" src=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"" + (defer ? " defer=\"defer\"" : "") + "></script>\n", false);
		}
	}

	/// <summary>One entry of a toolbar menu.</summary>
	public partial class MenuItemTemplate : Control
	{
		public MenuItemTemplate() { }
		public MenuItemTemplate(string text, string imageUrl) { Text = text; ImageUrl = imageUrl; }

		public string Text { get; set; }
		public string Description { get; set; }
		public string ImageUrl { get; set; }
		public string ClientOnClickNavigateUrl { get; set; }
		public string ClientOnClickScript { get; set; }

		protected override void Render(HtmlTextWriter output)
		{
			output.RenderBeginTag(HtmlTextWriterTag.Li);
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			output.AddAttribute(HtmlTextWriterAttribute.Href, string.IsNullOrEmpty(ClientOnClickNavigateUrl) ? "#" : ClientOnClickNavigateUrl);
			if (!string.IsNullOrEmpty(ClientOnClickScript))
				output.AddAttribute(HtmlTextWriterAttribute.Onclick, ClientOnClickScript + (string.IsNullOrEmpty(ClientOnClickNavigateUrl) ? " return false;" : ""));
			if (!string.IsNullOrEmpty(Description)) output.AddAttribute(HtmlTextWriterAttribute.Title, Description);
			output.RenderBeginTag(HtmlTextWriterTag.A);
			if (!string.IsNullOrEmpty(ImageUrl))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
				output.AddAttribute(HtmlTextWriterAttribute.Alt, "");
				output.RenderBeginTag(HtmlTextWriterTag.Img);
				output.RenderEndTag();
				output.Write(" ");
			}
			// The callers pass texts that are already HTML-encoded.
			output.Write(Text);
			output.RenderEndTag();
			output.RenderEndTag();
		}
	}

	/// <summary>A separator line between menu entries.</summary>
	public partial class MenuSeparatorTemplate : Control
	{
		protected override void Render(HtmlTextWriter output)
		{
			output.Write("<li class=\"ms-menuseparator\"><hr/></li>");
		}
	}

	/// <summary>
	/// A toolbar button that opens a menu. CreateChildControls calls AddMenuItems, where subclasses add their entries
	/// with AddMenuItem/AddMenuItemSeparator. Renders the caption (Text, already encoded) and the entries as a list that the caption toggles.
	/// </summary>
	public partial class ToolBarMenuButton : Control, INamingContainer
	{
		public string Text { get; set; }

		public SPWeb Web { get { return SPContext.Current.Web; } }

		public MenuItemTemplate AddMenuItem(string id, string displayName, string imageUrl, string description, string navigateUrl, string onClickScript)
		{
			var item = new MenuItemTemplate(displayName, imageUrl) { ID = id, Description = description, ClientOnClickNavigateUrl = navigateUrl, ClientOnClickScript = onClickScript };
			Controls.Add(item);
			return item;
		}

		public void AddMenuItemSeparator()
		{
			Controls.Add(new MenuSeparatorTemplate());
		}

		protected virtual void AddMenuItems() { }

		protected override void CreateChildControls()
		{
			AddMenuItems();
		}

		protected override void Render(HtmlTextWriter output)
		{
			var menuId = ClientID + "_menu";
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
			output.RenderBeginTag(HtmlTextWriterTag.Span);
			output.AddAttribute(HtmlTextWriterAttribute.Href, "#");
			output.AddAttribute(HtmlTextWriterAttribute.Onclick, "var m=document.getElementById('" + menuId + "'); m.style.display = m.style.display == 'none' ? 'block' : 'none'; return false;");
			output.RenderBeginTag(HtmlTextWriterTag.A);
			output.Write(Text);
			output.Write(" &#9660;");
			output.RenderEndTag();
			output.AddAttribute(HtmlTextWriterAttribute.Id, menuId);
			output.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
			output.RenderBeginTag(HtmlTextWriterTag.Ul);
			RenderChildren(output);
			output.RenderEndTag();
			output.RenderEndTag();
		}
	}

	/// <summary>A toolbar button: image and text; OnClientClick runs on click, NavigateUrl is followed otherwise.</summary>
	public partial class SPToolBarButton : Control
	{
		public string Text { get; set; }
		public string ToolTip { get; set; }
		public string ImageUrl { get; set; }
		public string NavigateUrl { get; set; }
		public string OnClientClick { get; set; }

		protected override void Render(HtmlTextWriter output)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			output.AddAttribute(HtmlTextWriterAttribute.Href, string.IsNullOrEmpty(NavigateUrl) ? "#" : NavigateUrl);
			if (!string.IsNullOrEmpty(OnClientClick)) output.AddAttribute(HtmlTextWriterAttribute.Onclick, OnClientClick);
			if (!string.IsNullOrEmpty(ToolTip)) output.AddAttribute(HtmlTextWriterAttribute.Title, ToolTip);
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
			output.RenderBeginTag(HtmlTextWriterTag.A);
			if (!string.IsNullOrEmpty(ImageUrl))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
				output.AddAttribute(HtmlTextWriterAttribute.Alt, ToolTip ?? "");
				output.RenderBeginTag(HtmlTextWriterTag.Img);
				output.RenderEndTag();
				output.Write(" ");
			}
			output.WriteEncodedText(Text ?? "");
			output.RenderEndTag();
		}
	}

	/// <summary>A link (NavigateUrl, Text, Attributes).</summary>
	public partial class SPLinkButton : HyperLink { }

	/// <summary>The toolbar above a list view: a link to the list's new form (coming back to this page), the Actions menu and the view's name.</summary>
	public partial class ViewToolBar : Control
	{
		public SPContext RenderContext { get; set; }

		protected override void Render(HtmlTextWriter output)
		{
			var ctx = RenderContext ?? SPContext.Current;
			if (ctx == null || ctx.List == null) return;
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
			output.RenderBeginTag(HtmlTextWriterTag.Div);
			var source = Page != null ? Page.Request.RawUrl : ctx.List.DefaultViewUrl;
			output.AddAttribute(HtmlTextWriterAttribute.Href, ctx.List.DefaultNewFormUrl + "?Source=" + HttpUtility.UrlEncode(source));
			output.RenderBeginTag(HtmlTextWriterTag.A);
			output.Write("New Item");
			output.RenderEndTag();
			// the Actions menu in SharePoint's markup: a <menu> of <ie:menuitem> items; a click runs the item's onMenuClick
			var menuId = ClientID + "_ListActionsMenu";
			var export = "javascript:EnsureSSImporter();javaScript:ExportList('" + SPUrlUtility.CombineUrl(ctx.Web.ServerRelativeUrl, "/_vti_bin/owssvr.dll") + "?CS=65001&Using=_layouts/query.iqy&List="
				+ HttpUtility.UrlEncode(ctx.List.ID.ToString("B").ToUpperInvariant()) + (ctx.View != null ? "&View=" + HttpUtility.UrlEncode(ctx.View.ID.ToString("B").ToUpperInvariant()) : "")
				+ "&RootFolder=" + HttpUtility.UrlEncode(ctx.List.RootFolder.ServerRelativeUrl) + "&CacheControl=1')";
			output.Write(" &nbsp; <a href=\"#\" onclick=\"var m=document.getElementById('" + menuId + "'); m.style.display = m.style.display == 'none' ? 'block' : 'none'; return false;\">Actions &#9660;</a>");
			output.Write("<menu type=\"ServerMenu\" id=\"" + menuId + "\" style=\"display:none\"><ie:menuitem type=\"option\" style=\"display:block;cursor:pointer\" text=\"Export to Spreadsheet\" onMenuClick=\""
				+ HttpUtility.HtmlAttributeEncode(export) + "\" onclick=\"eval(this.getAttribute('onMenuClick'))\">Export to Spreadsheet</ie:menuitem></menu>");
			if (ctx.View != null)
			{
				output.Write(" &nbsp; View: ");
				output.WriteEncodedText(ctx.View.Title ?? "");
			}
			output.RenderEndTag();
		}
	}

	/// <summary>
	/// A date (and time) picker: one text box with ID ID+"Date" (posted as UniqueID+"$"+ID+"Date") holding "yyyy-MM-dd" or "yyyy-MM-dd HH:mm".
	/// SelectedDate is DateTime.Now while nothing is entered (IsDateEmpty).
	/// </summary>
	public partial class DateTimeControl : Control, INamingContainer
	{
		TextBox box;

		public int LocaleId { get; set; }
		public bool DateOnly { get; set; }
		public bool AutoPostBack { get; set; }
		public string OnValueChangeClientScript { get; set; }
		public DateTime MinDate { get; set; } = new DateTime(1900, 1, 1);
		public DateTime MaxDate { get; set; } = new DateTime(8900, 12, 31);

		string Format { get { return DateOnly ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm"; } }

		protected override void CreateChildControls()
		{
			box = new TextBox { ID = (ID ?? "DateTimeField") + "Date", Columns = DateOnly ? 10 : 16 };
			Controls.Add(box);
			// Created late, the box misses ASP.NET's post data pass: the posted text wins over view state.
			if (Page != null && Page.IsPostBack && Page.Request.Form[box.UniqueID] != null) box.Text = Page.Request.Form[box.UniqueID];
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			EnsureChildControls();
			box.AutoPostBack = AutoPostBack;
			if (!string.IsNullOrEmpty(OnValueChangeClientScript)) box.Attributes["onchange"] = OnValueChangeClientScript;
		}

		public bool IsDateEmpty
		{
			get { EnsureChildControls(); return string.IsNullOrEmpty(box.Text) || !Parse(box.Text).HasValue; }
		}

		public DateTime SelectedDate
		{
			get
			{
				EnsureChildControls();
				var d = Parse(box.Text);
				return d.HasValue ? d.Value : DateTime.Now;
			}
			set
			{
				EnsureChildControls();
				box.Text = value.ToString(Format, CultureInfo.InvariantCulture);
			}
		}

		public void ClearSelection()
		{
			EnsureChildControls();
			box.Text = "";
		}

		static DateTime? Parse(string text)
		{
			DateTime d;
			if (string.IsNullOrEmpty(text)) return null;
			if (DateTime.TryParseExact(text.Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
			if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
			return null;
		}
	}
}
