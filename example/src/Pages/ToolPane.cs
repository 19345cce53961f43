// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Zalvetra.Example.Pages
{
	/// <summary>
	/// The tool pane for one web part: its own editor parts (IWebEditable.CreateEditorParts) and a property grid for its
	/// [WebBrowsable] properties, with OK / Apply / Cancel. Apply calls ApplyChanges of every editor part, writes the grid's
	/// values and stores the part's properties for the page.
	/// </summary>
	public class ToolPane : CompositeControl
	{
		/// <summary>
		/// Set by reflection in CreateChildControls to the part being edited, a link an editor zone
		/// would otherwise make.
		/// </summary>
		static readonly FieldInfo webPartToEditField = typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic);
		// Mono's EditorPart.OnPreRender throws unless its zone is set, which only an EditorZone would do: the tool pane is their zone
		static readonly FieldInfo editorZoneField = typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic);

		readonly WebPart part;
		readonly WebPartPages.PartEntry entry;
		readonly string pageUrl;
		/// <summary>
		/// Kept in creation order; Apply and the first-request sync run the parts in this order.
		/// </summary>
		readonly List<EditorPart> editorParts = new List<EditorPart>();
		/// <summary>
		/// Maps each browsable property to the input control that edits it.
		/// </summary>
		readonly Dictionary<PropertyInfo, Control> grid = new Dictionary<PropertyInfo, Control>();
		/// <summary>
		/// True only on a first request. OnPreRender then fills the controls from the part, while a
		/// postback keeps the posted values.
		/// </summary>
		bool sync;

		public ToolPane(WebPart part, WebPartPages.PartEntry entry, string pageUrl)
		{
			this.part = part;
			this.entry = entry;
			this.pageUrl = pageUrl;
			ID = "ToolPane";
			CssClass = "toolpane";
		}

		protected override void CreateChildControls()
		{
			// Falls back to the part's type name when its title is empty.
			Controls.Add(new LiteralControl("<h3>" + System.Web.HttpUtility.HtmlEncode(string.IsNullOrEmpty(part.Title) ? part.GetType().Name : part.Title) + "</h3>"));
			var editable = part as IWebEditable;
			if (editable != null)
			{
				var created = editable.CreateEditorParts();
				if (created != null)
					foreach (EditorPart ep in created)
					{
						MonoParts.ShareControls(ep);
						webPartToEditField.SetValue(ep, part);
						editorZoneField.SetValue(ep, this);
						// Parts without an id get positional ids such as EditorPart0 and
						// EditorPart1, which stay the same across postbacks.
						if (string.IsNullOrEmpty(ep.ID)) ep.ID = "EditorPart" + editorParts.Count;
						editorParts.Add(ep);
						Controls.Add(new LiteralControl("<fieldset><legend>" + System.Web.HttpUtility.HtmlEncode(ep.Title) + "</legend>"));
						Controls.Add(ep);
						Controls.Add(new LiteralControl("</fieldset>"));
					}
			}

			// Only stored properties that pass WebPartPages.Browsable get a row.
			var props = WebPartPages.StoredProperties(part.GetType()).Where(WebPartPages.Browsable).ToList();
			if (props.Count > 0)
			{
				Controls.Add(new LiteralControl("<fieldset><legend>Properties</legend><table>"));
				int i = 0;
				foreach (var p in props)
				{
					// Uses the WebDisplayName attribute when present, otherwise the property name.
					var name = p.GetCustomAttributes(typeof(WebDisplayNameAttribute), true).Cast<WebDisplayNameAttribute>().Select(a => a.DisplayName).FirstOrDefault() ?? p.Name;
					Control input;
					// A bool gets a check box, an enum a drop-down of its names, and anything else
					// a text box. Ids Prop0, Prop1 and so on follow the property order.
					if (p.PropertyType == typeof(bool)) input = new CheckBox { ID = "Prop" + i };
					else if (p.PropertyType.IsEnum)
					{
						var dd = new DropDownList { ID = "Prop" + i };
						foreach (var n in Enum.GetNames(p.PropertyType)) dd.Items.Add(n);
						input = dd;
					}
					else input = new TextBox { ID = "Prop" + i, Columns = 40 };
					grid[p] = input;
					Controls.Add(new LiteralControl("<tr><td>" + System.Web.HttpUtility.HtmlEncode(name) + "<br/>"));
					Controls.Add(input);
					Controls.Add(new LiteralControl("</td></tr>"));
					i++;
				}
				Controls.Add(new LiteralControl("</table></fieldset>"));
			}

			var ok = new Button { ID = "OK", Text = "OK" };
			// OK leaves for the page only when Apply succeeds; otherwise the pane stays with the
			// posted values.
			ok.Click += (s, e) => { if (Apply()) Page.Response.Redirect(pageUrl, true); };
			var apply = new Button { ID = "Apply", Text = "Apply" };
			// Apply reloads the same URL as a fresh request, so sync runs and the controls show
			// the stored values.
			apply.Click += (s, e) => { if (Apply()) Page.Response.Redirect(Page.Request.RawUrl, true); };
			var cancel = new Button { ID = "Cancel", Text = "Cancel" };
			cancel.Click += (s, e) => Page.Response.Redirect(pageUrl, true);
			Controls.Add(ok); Controls.Add(apply); Controls.Add(cancel);
			sync = !Page.IsPostBack;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Builds the children by Load at the latest, so the buttons and their Click handlers
			// exist before postback events are raised.
			EnsureChildControls();
		}

		bool Apply()
		{
			var ok = true;
			// &= rather than && makes every editor part apply its changes even after one fails.
			foreach (var ep in editorParts) ok &= ep.ApplyChanges();
			foreach (var g in grid)
			{
				var p = g.Key;
				object value;
				if (g.Value is CheckBox) value = ((CheckBox)g.Value).Checked;
				else if (g.Value is DropDownList) value = Enum.Parse(p.PropertyType, ((DropDownList)g.Value).SelectedValue);
				else
				{
					var text = ((TextBox)g.Value).Text;
					// Strings are taken as typed; other types convert with the invariant culture,
					// so "1.5" means one and a half for a double. A failed conversion sets ok to
					// false and leaves that property unchanged, while the rest still apply.
					try { value = p.PropertyType == typeof(string) ? text : TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(text); }
					catch (Exception) { ok = false; continue; }
				}
				p.SetValue(part, value, null);
			}
			// Saved even when ok is false, so the values that did apply are kept.
			WebPartPages.Save(part, entry);
			return ok;
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (sync)
			{
				foreach (var ep in editorParts) ep.SyncChanges();
				foreach (var g in grid)
				{
					var value = g.Key.GetValue(part, null);
					// Any value that is not a bool leaves the box unchecked.
					if (g.Value is CheckBox) ((CheckBox)g.Value).Checked = value is bool && (bool)value;
					else if (g.Value is DropDownList) ((DropDownList)g.Value).SelectedValue = Convert.ToString(value);
					else ((TextBox)g.Value).Text = Convert.ToString(value);
				}
			}
			base.OnPreRender(e);
		}
	}
}
