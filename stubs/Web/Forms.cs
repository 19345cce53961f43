// Plain in-memory stand-in for SharePoint (not SharePoint): list form controls (field controls, field iterator, save button, field editor contract).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using WebListItem = System.Web.UI.WebControls.ListItem;

namespace Microsoft.SharePoint.WebControls
{
	/// <summary>
	/// Base of the form controls: the item context (SPContext.Current unless set), the form mode
	/// (the context's form mode unless set) and the list, item and fields of that context.
	/// </summary>
	public partial class FormComponent : Control, INamingContainer
	{
		SPContext itemContext, renderContext;
		SPControlMode? controlMode;

		public SPContext ItemContext { get { return itemContext ?? SPContext.Current; } set { itemContext = value; } }
		public SPContext RenderContext { get { return renderContext ?? SPContext.Current; } set { renderContext = value; } }

		public virtual SPControlMode ControlMode
		{
			get
			{
				if (controlMode.HasValue) return controlMode.Value;
				var ctx = ItemContext;
				return ctx != null && ctx.FormContext != null ? ctx.FormContext.FormMode : SPControlMode.Display;
			}
			set { controlMode = value; }
		}

		public SPWeb Web { get { var ctx = ItemContext; return ctx == null ? null : ctx.Web; } }
		public SPList List { get { var ctx = ItemContext; return ctx == null ? null : ctx.List; } }

		/// <summary>The context's item; on a New form without one, a new unsaved item of the list (shared through the context).</summary>
		public SPListItem ListItem
		{
			get
			{
				var ctx = ItemContext;
				if (ctx == null) return null;
				if (ctx.ListItem == null && ControlMode == SPControlMode.New && ctx.List != null)
					ctx.ListItem = ctx.List.Items.Add(string.IsNullOrEmpty(ctx.RootFolderUrl) ? ctx.List.RootFolder.ServerRelativeUrl : ctx.RootFolderUrl, SPFileSystemObjectType.File);
				return ctx.ListItem;
			}
		}

		public SPFieldCollection Fields
		{
			get
			{
				var item = ListItem;
				if (item != null) return item.Fields;
				var list = List;
				return list == null ? null : list.Fields;
			}
		}

		internal static SPField FindField(SPFieldCollection fields, string internalName)
		{
			if (fields == null || string.IsNullOrEmpty(internalName)) return null;
			return fields.Cast<SPField>().FirstOrDefault(f => f.InternalName == internalName);
		}
	}

	/// <summary>A form control bound to one field by internal name.</summary>
	public partial class FieldMetadata : FormComponent
	{
		public string FieldName { get; set; }
		public SPField Field { get { return FindField(Fields, FieldName); } }
	}

	/// <summary>
	/// A field control: in New/Edit it shows an input for its field and gives the typed value in Value; in Display it shows the
	/// item's value. It adds itself to the form context's FieldControlCollection and to the page's validators.
	/// </summary>
	public partial class BaseFieldControl : FieldMetadata, IValidator
	{
		Control input;
		bool badInput;
		bool isValid = true;

		public bool IsValid { get { return isValid; } set { isValid = value; } }
		public string ErrorMessage { get; set; }

		/// <summary>The value stored in the item for this field, typed as the field's values (stored text through Field.GetFieldValue).</summary>
		public object ItemFieldValue
		{
			get
			{
				var item = ListItem;
				if (item == null || FieldName == null) return null;
				var value = item[FieldName];
				var field = Field;
				return value is string && field != null ? field.GetFieldValue((string)value) : value;
			}
			set { ListItem[FieldName] = value; }
		}

		/// <summary>Writes the control's value into the item (not saved).</summary>
		public void UpdateFieldValueInItem()
		{
			ItemFieldValue = Value;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var ctx = ItemContext;
			if (ctx != null && ctx.FormContext != null && !ctx.FormContext.FieldControlCollection.Contains(this))
				ctx.FormContext.FieldControlCollection.Add(this);
			if (Page != null) Page.Validators.Add(this);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The first request shows the item's value; postbacks keep what was posted.
			if (Page != null && !Page.IsPostBack && ControlMode != SPControlMode.Display && ListItem != null)
				Value = ItemFieldValue;
		}

		protected override void OnUnload(EventArgs e)
		{
			if (Page != null) Page.Validators.Remove(this);
			base.OnUnload(e);
		}

		protected override void CreateChildControls()
		{
			var field = Field;
			if (ControlMode == SPControlMode.Display || field == null) return;
			input = CreateInput(field);
			Controls.Add(input);
		}

		Control CreateInput(SPField field)
		{
			if (field is SPFieldBoolean) return new CheckBox { ID = "BooleanField" };
			if (field is SPFieldDateTime)
				return new DateTimeControl { ID = "DateTimeField", DateOnly = ((SPFieldDateTime)field).DisplayFormat == SPDateTimeFieldFormatType.DateOnly };
			if (field is SPFieldChoice)
			{
				var ddl = new DropDownList { ID = "DropDownChoice" };
				if (!field.Required) ddl.Items.Add(new WebListItem("", ""));
				foreach (string c in ((SPFieldChoice)field).Choices) ddl.Items.Add(new WebListItem(c, c));
				return ddl;
			}
			if (field is SPFieldMultiChoice)
			{
				var cbl = new CheckBoxList { ID = "MultiChoiceField" };
				foreach (string c in ((SPFieldMultiChoice)field).Choices) cbl.Items.Add(new WebListItem(c, c));
				return cbl;
			}
			if (field is SPFieldLookup)
			{
				var lookup = (SPFieldLookup)field;
				ListControl lc = lookup.AllowMultipleValues ? (ListControl)new CheckBoxList { ID = "MultiLookupField" } : new DropDownList { ID = "LookupField" };
				if (!lookup.AllowMultipleValues) lc.Items.Add(new WebListItem("(None)", "0"));
				foreach (var option in LookupOptions(lookup)) lc.Items.Add(option);
				return lc;
			}
			var tb = new TextBox { ID = "TextField" };
			if (field is SPFieldMultiLineText) { tb.TextMode = TextBoxMode.MultiLine; tb.Rows = ((SPFieldMultiLineText)field).NumberOfLines; }
			return tb;
		}

		/// <summary>The items a lookup may point at (text = the shown column, value = ID); users of the site for a user field.</summary>
		IEnumerable<WebListItem> LookupOptions(SPFieldLookup lookup)
		{
			if (lookup is SPFieldUser)
			{
				foreach (SPUser u in Web.SiteUsers) yield return new WebListItem(u.Name, u.ID.ToString(CultureInfo.InvariantCulture));
				yield break;
			}
			var list = LookupListOf(lookup);
			if (list == null) yield break;
			var shown = FindField(list.Fields, lookup.LookupField);
			foreach (SPListItem item in list.Items)
			{
				var text = shown == null ? Convert.ToString(item[lookup.LookupField]) : shown.GetFieldValueAsText(item[shown.InternalName]);
				yield return new WebListItem(text, item.ID.ToString(CultureInfo.InvariantCulture));
			}
		}

		SPList LookupListOf(SPFieldLookup lookup)
		{
			if (string.IsNullOrEmpty(lookup.LookupList)) return null;
			var web = lookup.LookupWebId == Guid.Empty || lookup.LookupWebId == Web.ID ? Web : Web.Site.OpenWeb(lookup.LookupWebId);
			Guid id;
			if (Guid.TryParse(lookup.LookupList, out id)) return web.Lists[id];
			return web.GetList(SPUrlUtilityCore.Combine(web.ServerRelativeUrl, lookup.LookupList));
		}

		/// <summary>The value of the input (typed as the field's values; null when empty); setting it fills the input.</summary>
		public virtual object Value
		{
			get
			{
				EnsureChildControls();
				var fld = Field;
				badInput = false;
				if (input is CheckBox) return ((CheckBox)input).Checked;
				if (input is DateTimeControl) { var dt = (DateTimeControl)input; return dt.IsDateEmpty ? (object)null : dt.SelectedDate; }
				if (input is DropDownList && fld is SPFieldLookup)
				{
					var sel = ((DropDownList)input).SelectedItem;
					int id = sel == null ? 0 : int.Parse(sel.Value, CultureInfo.InvariantCulture);
					if (id == 0) return null;
					return fld is SPFieldUser ? new SPFieldUserValue(Web, id, sel.Text) : new SPFieldLookupValue(id, sel.Text);
				}
				if (input is CheckBoxList && fld is SPFieldLookup)
				{
					var picked = ((CheckBoxList)input).Items.Cast<WebListItem>().Where(i => i.Selected).ToList();
					if (fld is SPFieldUser)
					{
						var users = new SPFieldUserValueCollection();
						users.AddRange(picked.Select(i => new SPFieldUserValue(Web, int.Parse(i.Value, CultureInfo.InvariantCulture), i.Text)));
						return users;
					}
					var values = new SPFieldLookupValueCollection();
					values.AddRange(picked.Select(i => new SPFieldLookupValue(int.Parse(i.Value, CultureInfo.InvariantCulture), i.Text)));
					return values;
				}
				if (input is CheckBoxList)
				{
					var mc = new SPFieldMultiChoiceValue();
					foreach (WebListItem i in ((CheckBoxList)input).Items) if (i.Selected) mc.Add(i.Value);
					return mc.Count == 0 ? null : mc;
				}
				if (input is DropDownList) { var s = ((DropDownList)input).SelectedValue; return string.IsNullOrEmpty(s) ? null : s; }
				if (input is TextBox)
				{
					var text = ((TextBox)input).Text;
					if (string.IsNullOrEmpty(text)) return null;
					var type = fld == null ? typeof(string) : fld.FieldValueType;
					if (type == typeof(double) || type == typeof(int))
					{
						double d;
						if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out d) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { badInput = true; return null; }
						if (type == typeof(int)) return (int)d;
						return d;
					}
					if (type == typeof(SPFieldUrlValue)) return new SPFieldUrlValue { Url = text, Description = text };
					return text;
				}
				return null;
			}
			set
			{
				EnsureChildControls();
				var fld = Field;
				if (value is string && fld != null && !(input is TextBox)) value = fld.GetFieldValue((string)value);
				if (input is CheckBox) ((CheckBox)input).Checked = value is bool && (bool)value;
				else if (input is DateTimeControl)
				{
					var dt = (DateTimeControl)input;
					if (value is DateTime) dt.SelectedDate = (DateTime)value; else dt.ClearSelection();
				}
				else if (input is ListControl)
				{
					var lc = (ListControl)input;
					lc.ClearSelection();
					foreach (var key in SelectedKeys(value))
					{
						var item = lc.Items.FindByValue(key);
						if (item != null) { item.Selected = true; if (lc is DropDownList) break; }
					}
				}
				else if (input is TextBox)
					((TextBox)input).Text = value == null ? "" : (fld == null ? Convert.ToString(value, CultureInfo.CurrentCulture) : fld.GetFieldValueForEdit(value is string ? fld.GetFieldValue((string)value) ?? value : value));
			}
		}

		static IEnumerable<string> SelectedKeys(object value)
		{
			if (value == null) yield break;
			if (value is SPFieldLookupValue) { yield return ((SPFieldLookupValue)value).LookupId.ToString(CultureInfo.InvariantCulture); yield break; }
			if (value is IEnumerable<SPFieldLookupValue>)
			{
				foreach (var v in (IEnumerable<SPFieldLookupValue>)value) yield return v.LookupId.ToString(CultureInfo.InvariantCulture);
				yield break;
			}
			if (value is SPFieldMultiChoiceValue)
			{
				var mc = (SPFieldMultiChoiceValue)value;
				for (int i = 0; i < mc.Count; i++) yield return mc[i];
				yield break;
			}
			if (value is int) { yield return ((int)value).ToString(CultureInfo.InvariantCulture); yield break; }
			yield return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		static bool IsEmpty(object value)
		{
			if (value == null) return true;
			if (value is string) return ((string)value).Length == 0;
			if (value is ICollection) return ((ICollection)value).Count == 0;
			if (value is SPFieldMultiChoiceValue) return ((SPFieldMultiChoiceValue)value).Count == 0;
			return false;
		}

		/// <summary>Marks the control invalid when a required field is empty or a number does not parse; never sets it back to valid.</summary>
		public virtual void Validate()
		{
			if (ControlMode == SPControlMode.Display || !Visible) return;
			var value = Value;
			if (badInput)
			{
				IsValid = false;
				ErrorMessage = "The value of this field is not a valid number.";
			}
			else if (Field != null && Field.Required && IsEmpty(value))
			{
				IsValid = false;
				ErrorMessage = SPResource.GetString("MissingRequiredField");
			}
		}

		protected override void Render(HtmlTextWriter output)
		{
			if (ControlMode == SPControlMode.Display)
			{
				RenderFieldForDisplay(output);
				return;
			}
			RenderFieldForInput(output);
			RenderValidationMessage(output);
		}

		protected virtual void RenderFieldForDisplay(HtmlTextWriter output)
		{
			var field = Field;
			if (field != null) output.Write(field.GetFieldValueAsHtml(ItemFieldValue));
		}

		protected virtual void RenderFieldForInput(HtmlTextWriter output)
		{
			// no indent: a multi-line text box writes its text after a new line, and indent tabs would become part of the value
			var indent = output.Indent;
			output.Indent = 0;
			RenderChildren(output);
			output.Indent = indent;
		}

		protected virtual void RenderValidationMessage(HtmlTextWriter output)
		{
			if (IsValid || string.IsNullOrEmpty(ErrorMessage)) return;
			output.Write("<br/>");
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
			output.RenderBeginTag(HtmlTextWriterTag.Span);
			output.WriteEncodedText(ErrorMessage);
			output.RenderEndTag();
		}
	}

	/// <summary>The field control a field renders with unless its type supplies its own.</summary>
	public partial class FormField : BaseFieldControl { }

	/// <summary>Field control of rich text fields.</summary>
	public partial class RichTextField : BaseFieldControl { }

	/// <summary>Field control of user fields.</summary>
	public partial class UserField : BaseFieldControl { }

	/// <summary>
	/// Renders one row per field of the item's content type (not hidden, not read-only, not excluded, shown in the form's mode),
	/// holding the field's rendering control with the field's internal name as ID: row (HtmlTableRow) > cell > field control.
	/// ExcludeFields lists internal names separated by ";#"; fields excluded after the controls exist are hidden and not saved.
	/// </summary>
	public partial class ListFieldIterator : FormComponent
	{
		readonly Dictionary<string, HtmlTableRow> rows = new Dictionary<string, HtmlTableRow>();

		public string ExcludeFields { get; set; }

		internal bool IsExcluded(string internalName)
		{
			return !string.IsNullOrEmpty(ExcludeFields) && ExcludeFields.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries).Contains(internalName);
		}

		protected virtual bool IsFieldExcluded(SPField field)
		{
			if (field.Hidden || field.ReadOnlyField || IsExcluded(field.InternalName)) return true;
			switch (field.Type)
			{
				case SPFieldType.Computed:
				case SPFieldType.Counter:
				case SPFieldType.Attachments:
				case SPFieldType.ContentTypeId:
				case SPFieldType.Calculated:
					return true;
			}
			if (field.InternalName == "ContentType" || field.InternalName == "FileLeafRef") return true;
			var shown = ControlMode == SPControlMode.New ? field.ShowInNewForm : ControlMode == SPControlMode.Edit ? field.ShowInEditForm : field.ShowInDisplayForm;
			return shown == false;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Field controls exist from Load on, so the form's own Load/PreRender code finds them.
			EnsureChildControls();
		}

		protected override void CreateChildControls()
		{
			var item = ListItem;
			if (item == null) return;
			var contentType = item.ContentType;
			var fields = contentType != null ? contentType.Fields : item.Fields;
			var table = new HtmlTable { CellPadding = 0, CellSpacing = 0, Width = "100%" };
			table.Attributes["class"] = "ms-formtable";
			Controls.Add(table);
			foreach (SPField field in fields.Cast<SPField>().ToList())
			{
				if (IsFieldExcluded(field)) continue;
				var listField = FindField(item.Fields, field.InternalName) ?? field;
				var control = listField.FieldRenderingControl ?? new FormField();
				if (string.IsNullOrEmpty(control.FieldName)) control.FieldName = listField.InternalName;
				control.ID = listField.InternalName;
				control.ControlMode = ControlMode;
				control.ItemContext = ItemContext;
				control.RenderContext = RenderContext;

				var row = new HtmlTableRow();
				table.Rows.Add(row);
				var label = new HtmlTableCell();
				label.Attributes["class"] = "ms-formlabel";
				label.InnerHtml = HttpUtility.HtmlEncode(listField.Title) + (listField.Required && ControlMode != SPControlMode.Display ? " <span class=\"ms-formvalidation\">*</span>" : "");
				row.Cells.Add(label);
				var body = new HtmlTableCell();
				body.Attributes["class"] = "ms-formbody";
				row.Cells.Add(body);
				body.Controls.Add(control);
				rows[listField.InternalName] = row;
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			foreach (var pair in rows) if (IsExcluded(pair.Key)) pair.Value.Visible = false;
		}

		/// <summary>True when the control sits in an iterator that excludes its field.</summary>
		internal static bool ExcludedByIterator(BaseFieldControl control)
		{
			for (var c = control.Parent; c != null; c = c.Parent)
			{
				var iterator = c as ListFieldIterator;
				if (iterator != null) return iterator.IsExcluded(control.FieldName);
			}
			return false;
		}
	}

	/// <summary>
	/// Saves the form's item through its child button: the button's click bubbles to OnBubbleEvent, which validates the page,
	/// writes every visible field control's value into the item, calls SaveItem (Update when the page is valid) and, when
	/// that returns true, redirects (to the Source parameter, else the list's default view).
	/// An SPException from saving (e.g. a receiver cancelling) is shown next to the button and nothing is saved.
	/// </summary>
	public partial class SaveButton : FormComponent
	{
		string text = "Save";
		string saveError;
		Button button;

		public string Text { get { return text; } set { text = value; } }

		protected override void CreateChildControls()
		{
			button = new Button { ID = "diidIOSaveItem", CommandName = "SaveItem", CssClass = "ms-ButtonHeightWidth" };
			Controls.Add(button);
		}

		protected override bool OnBubbleEvent(object source, EventArgs e)
		{
			var command = e as CommandEventArgs;
			if (command == null || command.CommandName != "SaveItem") return false;
			Page.Validate();
			UpdateFieldValuesInItem();
			if (SaveItem()) Redirect();
			return true;
		}

		/// <summary>Writes the values of the form's field controls (not in Display mode, visible, not excluded) into the item.</summary>
		void UpdateFieldValuesInItem()
		{
			var ctx = ItemContext;
			if (ctx == null || ctx.FormContext == null) return;
			foreach (var control in ctx.FormContext.FieldControlCollection.ToList())
			{
				if (control.Page != Page || control.ControlMode == SPControlMode.Display || !control.Visible || ListFieldIterator.ExcludedByIterator(control)) continue;
				control.UpdateFieldValueInItem();
			}
		}

		/// <summary>Saves the item when the page is valid; returns whether it was saved.</summary>
		protected virtual bool SaveItem()
		{
			if (!Page.IsValid) return false;
			try
			{
				ListItem.Update();
				return true;
			}
			catch (SPException ex)
			{
				saveError = ex.Message;
				return false;
			}
		}

		void Redirect()
		{
			var url = Page.Request.QueryString["Source"];
			if (string.IsNullOrEmpty(url)) url = List.DefaultViewUrl;
			Page.Response.Redirect(url, false);
		}

		protected override void Render(HtmlTextWriter output)
		{
			EnsureChildControls();
			button.Text = Text ?? "";
			RenderChildren(output);
			if (saveError != null)
			{
				output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
				output.RenderBeginTag(HtmlTextWriterTag.Span);
				output.WriteEncodedText(saveError);
				output.RenderEndTag();
			}
		}
	}

	/// <summary>The contract of a field type's editor control on the create/edit column page.</summary>
	public partial interface IFieldEditor
	{
		bool DisplayAsNewSection { get; }
		void InitializeWithField(SPField field);
		void OnSaveChange(SPField field, bool isNewField);
	}

	/// <summary>A labelled section of an authoring form; the controls declared inside it are its children.</summary>
	public partial class InputFormControl : Control
	{
		public string LabelText { get; set; }

		protected override void Render(HtmlTextWriter output)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-authoringcontrols");
			output.RenderBeginTag(HtmlTextWriterTag.Div);
			if (!string.IsNullOrEmpty(LabelText))
			{
				output.RenderBeginTag(HtmlTextWriterTag.Label);
				output.WriteEncodedText(LabelText);
				output.RenderEndTag();
				output.Write("<br/>");
			}
			RenderChildren(output);
			output.RenderEndTag();
		}
	}
}
