// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example.Pages
{
	/// <summary>
	/// Create column (/_layouts/fldnew.aspx?List={id}[&amp;Type=name]) and change column (&amp;Field=internal name): name,
	/// description, required, the field type, and the type's editor control (its field type definition's
	/// FieldEditorUserControl, an IFieldEditor) which SharePoint initializes with the field and asks to save its settings.
	/// </summary>
	public class CreateColumnPage : HostPage
	{
		TextBox name, description;
		CheckBox required;
		/// <summary>
		/// The type's editor control; it stays null when the chosen type has none.
		/// </summary>
		IFieldEditor editor;
		/// <summary>
		/// The field named by the Field query; null means a new column is being created.
		/// </summary>
		SPField existing;
		string typeName;
		Label error;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var list = Ctx.List;
			var fieldName = Request.QueryString["Field"];
			// Without a Field query the page creates a column.
			existing = fieldName == null ? null : list.Fields.GetFieldByInternalName(fieldName);
			var types = FieldTypes.All();
			// Example: ?Type=Number gives "Number", and no Type gives "Text". When a field is
			// being changed, its own type wins over the query.
			typeName = existing != null ? existing.TypeAsString : Request.QueryString["Type"] ?? "Text";
			var baseUrl = LayoutsUrl(Web, "fldnew.aspx?List=" + list.ID.ToString("B"));
			Title = (existing == null ? "Create Column: " : "Change Column: ") + list.Title;
			Html("<h1>" + A(LayoutsUrl(Web, "listedit.aspx?List=" + list.ID.ToString("B")), list.Title) + " &gt; " + (existing == null ? "Create Column" : "Change Column") + "</h1><table class=\"grid\">");
			Html("<tr><td>Column name</td><td>");
			name = Add(new TextBox { ID = "DisplayName", Columns = 40 });
			// Locked when changing a column, because Save never renames an existing field.
			if (existing != null) { name.Text = existing.Title; name.Enabled = false; }
			Html("</td></tr><tr><td>The type of information in this column is</td><td>");
			// Picking a type reloads the page with Type in the query, so OnInit builds the editor
			// row for that type.
			if (existing == null)
				foreach (var t in types)
					Html("<label><input type=\"radio\" name=\"FieldType\" value=\"" + H(t.TypeName) + "\"" + (t.TypeName == typeName ? " checked=\"checked\"" : "")
						+ " onclick=\"window.location='" + H(baseUrl) + "&amp;Type=" + H(Uri.EscapeDataString(t.TypeName)) + "'\" /> " + H(t.DisplayName) + "</label><br/>");
			else Html(H(types.Where(t => t.TypeName == typeName).Select(t => t.DisplayName).FirstOrDefault() ?? typeName));
			Html("</td></tr><tr><td>Description</td><td>");
			description = Add(new TextBox { ID = "Description", TextMode = TextBoxMode.MultiLine, Columns = 40 });
			Html("</td></tr><tr><td>Require that this column contains information</td><td>");
			required = Add(new CheckBox { ID = "Required" });
			Html("</td></tr>");
			var type = types.FirstOrDefault(t => t.TypeName == typeName);
			// Loaded in OnInit so the control is in the tree before view state and post data load,
			// which lets its posted values reach Save.
			if (type != null && !string.IsNullOrEmpty(type.EditorControl))
			{
				Html("<tr><td>Additional column settings</td><td>");
				var control = LoadControl(type.EditorControl);
				control.ID = "FieldEditor";
				editor = (IFieldEditor)control;
				Add(control);
				Html("</td></tr>");
			}
			Html("</table>");
			error = Add(new Label { CssClass = "error" });
			var ok = Add(new Button { ID = "OK", Text = "OK" });
			ok.Click += Save;
			Html(" " + A(LayoutsUrl(Web, "listedit.aspx?List=" + list.ID.ToString("B")), "Cancel"));
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Copied only on the first request, so a postback keeps what the user typed.
			if (!IsPostBack && existing != null) { description.Text = existing.Description; required.Checked = existing.Required; }
			// Runs on every request, including postbacks. existing is null for a new column.
			if (editor != null) editor.InitializeWithField(existing);
		}

		void Save(object sender, EventArgs e)
		{
			var list = Ctx.List;
			try
			{
				var field = existing;
				if (field == null)
				{
					// Only a new column needs a name; a changed one keeps its title.
					if (string.IsNullOrEmpty(name.Text)) { error.Text = "You must specify a value for this required field."; return; }
					// The field is created unsaved, so the editor can adjust it before Add.
					field = list.Fields.CreateNewField(typeName, name.Text);
				}
				field.Description = description.Text;
				field.Required = required.Checked;
				// The second argument is true when the field is new.
				if (editor != null) editor.OnSaveChange(field, existing == null);
				if (existing == null)
				{
					// Add returns the internal name, which is appended to the default view so the
					// new column shows in it.
					var internalName = list.Fields.Add(field);
					var view = list.DefaultView;
					if (view != null) { view.ViewFields.Add(internalName); view.Update(); }
				}
				else field.Update();
				// Passing false means the redirect does not end the response.
				Response.Redirect(LayoutsUrl(Web, "listedit.aspx?List=" + list.ID.ToString("B")), false);
			}
			catch (Exception ex)
			{
				// Any failure is shown on the form instead of the redirect.
				error.Text = H(ex.Message);
			}
		}
	}
}
