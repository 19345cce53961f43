// Plain in-memory stand-in for SharePoint (not SharePoint): entity editors (type-in pickers) and the picker dialog with its query and result controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebControls
{
	/// <summary>One value of an entity editor: Key identifies it, DisplayText shows it; unresolved entities only hold the typed text.</summary>
	public partial class PickerEntity
	{
		public string Key { get; set; }
		public string DisplayText { get; set; }
		public string Description { get; set; }
		public bool IsResolved { get; set; }
		public Hashtable EntityData { get; } = new Hashtable();
		/// <summary>Suggestions for an unresolved entity (from ResolveErrorBySearch).</summary>
		public ArrayList MultipleMatches { get; } = new ArrayList();
	}

	/// <summary>
	/// A text box of entities separated by ";". On postback the typed texts are kept as the entities they name
	/// (the resolved entities travel in a hidden field, id ClientID+"_hiddenEntities") and any other text is passed
	/// to ValidateEntity; unresolved texts get their suggestions from ResolveErrorBySearch and make Validate fail.
	/// </summary>
	public partial class EntityEditor : Control, IPostBackDataHandler, IValidator
	{
		bool isValid = true;

		public string CustomProperty { get; set; }
		public bool MultiSelect { get; set; }
		public bool AllowTypeIn { get; set; } = true;
		public bool ValidatorEnabled { get; set; }
		public string ErrorMessage { get; set; }
		public bool IsValid { get { return isValid; } set { isValid = value; } }

		/// <summary>The current entities, resolved or not.</summary>
		public ArrayList Entities { get; } = new ArrayList();

		/// <summary>The resolved entities, in order.</summary>
		public ArrayList ResolvedEntities
		{
			get { return new ArrayList(Entities.Cast<PickerEntity>().Where(e => e.IsResolved).ToList()); }
		}

		/// <summary>Replaces the entities with the given ones.</summary>
		public void UpdateEntities(ArrayList entities)
		{
			Entities.Clear();
			if (entities != null) Entities.AddRange(entities);
		}

		public virtual PickerEntity ValidateEntity(PickerEntity needsValidation)
		{
			return needsValidation;
		}

		protected virtual PickerEntity[] ResolveErrorBySearch(string unresolvedText)
		{
			return null;
		}

		/// <summary>Valid when every entity is resolved.</summary>
		public virtual void Validate()
		{
			if (Entities.Cast<PickerEntity>().Any(e => !e.IsResolved))
			{
				IsValid = false;
				ErrorMessage = "No exact match was found.";
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Subclasses switch ValidatorEnabled on in OnInit, so the editor joins the page's validators here.
			if (Page != null && ValidatorEnabled && !Page.Validators.Contains(this)) Page.Validators.Add(this);
		}

		protected override void OnUnload(EventArgs e)
		{
			if (Page != null) Page.Validators.Remove(this);
			base.OnUnload(e);
		}

		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			var known = DeserializeEntities(postCollection[postDataKey + "$hiddenEntities"]);
			var typed = postCollection[postDataKey];
			var result = new ArrayList();
			if (typed == null)
				result.AddRange(known);
			else
			{
				foreach (var part in typed.Split(';'))
				{
					var text = part.Trim();
					if (text.Length == 0) continue;
					var entity = known.FirstOrDefault(k => k.IsResolved && k.DisplayText == text);
					if (entity == null)
					{
						entity = ValidateEntity(new PickerEntity { Key = text, DisplayText = text });
						if (!entity.IsResolved)
						{
							var matches = ResolveErrorBySearch(text);
							if (matches != null) entity.MultipleMatches.AddRange(matches);
						}
					}
					result.Add(entity);
				}
			}
			UpdateEntities(result);
			return false;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent() { }

		/// <summary>Entities as the hidden field holds them: &lt;Entities&gt;&lt;Entity Key DisplayText Description IsResolved&gt;&lt;Data Key&gt;value&lt;/Data&gt;...</summary>
		internal static string SerializeEntities(IEnumerable entities)
		{
			var root = new XElement("Entities");
			foreach (PickerEntity e in entities)
			{
				var el = new XElement("Entity", new XAttribute("Key", e.Key ?? ""), new XAttribute("DisplayText", e.DisplayText ?? ""),
					new XAttribute("Description", e.Description ?? ""), new XAttribute("IsResolved", e.IsResolved ? "True" : "False"));
				foreach (DictionaryEntry d in e.EntityData) el.Add(new XElement("Data", new XAttribute("Key", Convert.ToString(d.Key, CultureInfo.InvariantCulture)), Convert.ToString(d.Value, CultureInfo.InvariantCulture)));
				root.Add(el);
			}
			return root.ToString(SaveOptions.DisableFormatting);
		}

		internal static List<PickerEntity> DeserializeEntities(string data)
		{
			var list = new List<PickerEntity>();
			if (string.IsNullOrEmpty(data)) return list;
			foreach (var el in XElement.Parse(data).Elements("Entity"))
			{
				var e = new PickerEntity
				{
					Key = (string)el.Attribute("Key"),
					DisplayText = (string)el.Attribute("DisplayText"),
					Description = (string)el.Attribute("Description"),
					IsResolved = (string)el.Attribute("IsResolved") == "True"
				};
				foreach (var d in el.Elements("Data")) e.EntityData[(string)d.Attribute("Key")] = d.Value;
				list.Add(e);
			}
			return list;
		}

		protected override void Render(HtmlTextWriter output)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-entity-editor");
			output.RenderBeginTag(HtmlTextWriterTag.Span);

			output.AddAttribute(HtmlTextWriterAttribute.Type, "text");
			output.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_downlevelTextBox");
			output.AddAttribute(HtmlTextWriterAttribute.Value, string.Join("; ", Entities.Cast<PickerEntity>().Select(e => e.DisplayText)));
			output.AddAttribute(HtmlTextWriterAttribute.Size, "40");
			if (!AllowTypeIn) output.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
			output.RenderBeginTag(HtmlTextWriterTag.Input);
			output.RenderEndTag();

			output.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
			output.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID + "$hiddenEntities");
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_hiddenEntities");
			output.AddAttribute(HtmlTextWriterAttribute.Value, SerializeEntities(ResolvedEntities));
			output.RenderBeginTag(HtmlTextWriterTag.Input);
			output.RenderEndTag();

			RenderPicker(output);

			foreach (PickerEntity e in Entities)
			{
				if (e.IsResolved) continue;
				output.Write("<br/>");
				output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-error");
				output.RenderBeginTag(HtmlTextWriterTag.Span);
				output.WriteEncodedText(e.DisplayText + (string.IsNullOrEmpty(e.Description) ? "" : ": " + e.Description));
				if (e.MultipleMatches.Count > 0)
					output.WriteEncodedText(" (" + string.Join("; ", e.MultipleMatches.Cast<PickerEntity>().Select(m => m.DisplayText)) + ")");
				output.RenderEndTag();
			}
			if (!IsValid && !string.IsNullOrEmpty(ErrorMessage))
			{
				output.Write("<br/>");
				output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
				output.RenderBeginTag(HtmlTextWriterTag.Span);
				output.WriteEncodedText(ErrorMessage);
				output.RenderEndTag();
			}
			output.RenderEndTag();
		}

		protected virtual void RenderPicker(HtmlTextWriter output) { }
	}

	/// <summary>An entity editor with a browse link that opens PickerDialogType in a window (see PickerDialog.PickerActivateScript).</summary>
	public partial class EntityEditorWithPicker : EntityEditor
	{
		public Type PickerDialogType { get; set; }
		public string DialogTitle { get; set; }
		public string DialogImage { get; set; }

		protected override void RenderPicker(HtmlTextWriter output)
		{
			if (PickerDialogType == null) return;
			var web = SPContext.Current == null || SPContext.Current.Web == null ? "" : SPContext.Current.Web.ServerRelativeUrl;
			output.Write("<script type=\"text/javascript\">");
			output.Write(PickerDialog.PickerActivateScript(this, web, DialogTitle, DialogImage));
			output.Write("</script> ");
			output.AddAttribute(HtmlTextWriterAttribute.Href, "#");
			output.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_browse");
			output.AddAttribute(HtmlTextWriterAttribute.Onclick, "__Dialog__" + ClientID + "(); return false;");
			output.RenderBeginTag(HtmlTextWriterTag.A);
			output.Write("Browse");
			output.RenderEndTag();
		}
	}

	/// <summary>
	/// The dialog a picker opens (the host page adds an instance of PickerDialogType to its form). It takes CustomProperty,
	/// MultiSelect and EditorId from the query string, shows DialogTitle, Description, the query control and the result control;
	/// OK turns the chosen result rows into entities (QueryControl.GetEntity) and hands them to the opener's editor.
	/// </summary>
	public partial class PickerDialog : Control, INamingContainer
	{
		Button okButton;

		public PickerDialog(PickerQueryControlBase queryControl, PickerResultControlBase resultControl, EntityEditorWithPicker editorControl)
		{
			QueryControl = queryControl;
			ResultControl = resultControl;
			EditorControl = editorControl;
			queryControl.PickerDialog = this;
			resultControl.PickerDialog = this;
		}

		public PickerQueryControlBase QueryControl { get; }
		public PickerResultControlBase ResultControl { get; }
		public EntityEditorWithPicker EditorControl { get; }
		public string DialogTitle { get; set; }
		public string Description { get; set; }

		/// <summary>A message for the user (e.g. from the query control), shown under the results.</summary>
		public string ErrorMessage { get; set; }

		/// <summary>The rows of the last query (filled by the query control).</summary>
		public DataTable Results { get; set; }

		/// <summary>The entities chosen with OK.</summary>
		public ArrayList SelectedEntities { get { return EditorControl.Entities; } }

		/// <summary>Script defining __Dialog__&lt;editor ClientID&gt;(), which opens the editor's dialog in a new window.</summary>
		public static string PickerActivateScript(EntityEditorWithPicker editor, string webUrl, string dialogTitle, string dialogImage)
		{
			var url = (webUrl ?? "").TrimEnd('/') + "/_layouts/Picker.aspx?PickerDialogType=" + HttpUtility.UrlEncode(editor.PickerDialogType.AssemblyQualifiedName)
				+ "&CustomProperty=" + HttpUtility.UrlEncode(editor.CustomProperty ?? "")
				+ "&MultiSelect=" + (editor.MultiSelect ? "True" : "False")
				+ "&EditorId=" + HttpUtility.UrlEncode(editor.ClientID)
				+ "&DialogTitle=" + HttpUtility.UrlEncode(dialogTitle ?? "")
				+ "&DialogImage=" + HttpUtility.UrlEncode(dialogImage ?? "");
			return "function __Dialog__" + editor.ClientID + "(defaultSearch) { window.open(" + HttpUtility.JavaScriptStringEncode(url, true)
				+ " + '&DefaultSearch=' + encodeURIComponent(defaultSearch || ''), '_blank', 'width=650,height=500,resizable=yes,scrollbars=yes'); }";
		}

		protected override void OnInit(EventArgs e)
		{
			var request = Page.Request;
			if (string.IsNullOrEmpty(EditorControl.CustomProperty)) EditorControl.CustomProperty = request.QueryString["CustomProperty"];
			if (request.QueryString["MultiSelect"] != null) EditorControl.MultiSelect = request.QueryString["MultiSelect"] == "True";
			if (string.IsNullOrEmpty(DialogTitle)) DialogTitle = request.QueryString["DialogTitle"];
			base.OnInit(e);
			EnsureChildControls();
		}

		protected override void CreateChildControls()
		{
			Controls.Add(QueryControl);
			Controls.Add(ResultControl);
			EditorControl.Visible = false;
			Controls.Add(EditorControl);
			okButton = new Button { ID = "OkButton", Text = "OK" };
			okButton.Click += OkClick;
			Controls.Add(okButton);
			Controls.Add(new LiteralControl(" <input type=\"button\" value=\"Cancel\" onclick=\"window.close();\" />"));
		}

		void OkClick(object sender, EventArgs e)
		{
			QueryControl.ExecuteQuery();
			var entities = new ArrayList();
			if (Results != null)
			{
				foreach (var index in ResultControl.SelectedRowIndexes())
				{
					if (index < 0 || index >= Results.Rows.Count) continue;
					var entity = QueryControl.GetEntity(Results.Rows[index]);
					if (entity != null) entities.Add(entity);
					if (!EditorControl.MultiSelect) break;
				}
			}
			EditorControl.UpdateEntities(entities);
			var editorId = Page.Request.QueryString["EditorId"] ?? "";
			var script = "(function(){ var o = window.opener; if (o && !o.closed) { var d = o.document;"
				+ " var h = d.getElementById(" + HttpUtility.JavaScriptStringEncode(editorId + "_hiddenEntities", true) + "); if (h) h.value = " + HttpUtility.JavaScriptStringEncode(EntityEditor.SerializeEntities(entities), true) + ";"
				+ " var t = d.getElementById(" + HttpUtility.JavaScriptStringEncode(editorId + "_downlevelTextBox", true) + "); if (t) t.value = " + HttpUtility.JavaScriptStringEncode(string.Join("; ", entities.Cast<PickerEntity>().Select(x => x.DisplayText)), true) + ";"
				+ " } window.close(); })();";
			Page.ClientScript.RegisterStartupScript(typeof(PickerDialog), "PickerDialogReturn", script, true);
		}

		protected override void Render(HtmlTextWriter output)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-pickerdialog");
			output.RenderBeginTag(HtmlTextWriterTag.Div);
			output.RenderBeginTag(HtmlTextWriterTag.H2);
			output.WriteEncodedText(DialogTitle ?? "");
			output.RenderEndTag();
			if (!string.IsNullOrEmpty(Description))
			{
				output.RenderBeginTag(HtmlTextWriterTag.P);
				output.WriteEncodedText(Description);
				output.RenderEndTag();
			}
			RenderChildren(output);
			if (!string.IsNullOrEmpty(ErrorMessage))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-error");
				output.RenderBeginTag(HtmlTextWriterTag.P);
				output.WriteEncodedText(ErrorMessage);
				output.RenderEndTag();
			}
			output.RenderEndTag();
		}
	}

	/// <summary>The search part of a picker dialog. ExecuteQuery runs the search; GetEntity turns a result row into an entity.</summary>
	public abstract partial class PickerQueryControlBase : Control, INamingContainer
	{
		public PickerDialog PickerDialog { get; internal set; }

		public abstract PickerEntity GetEntity(DataRow dr);

		/// <summary>Runs the search with the posted search text; the results go to PickerDialog.Results.</summary>
		public virtual void ExecuteQuery() { }
	}

	/// <summary>
	/// A search box: ColumnList (which column to search; fill it when the page is not a postback, it keeps its items),
	/// QueryTextBox and a Search button. A search calls IssueQuery(text, ColumnList.SelectedValue, 0, PageSize),
	/// which fills PickerDialog.Results and returns the row count. A DefaultSearch in the query string is searched on the first request.
	/// </summary>
	public abstract partial class SimpleQueryControl : PickerQueryControlBase
	{
		protected DropDownList ColumnList;
		protected TextBox QueryTextBox;
		Button searchButton;

		protected virtual int IssueQuery(string search, string groupName, int pageIndex, int pageSize)
		{
			return 0;
		}

		public override void ExecuteQuery()
		{
			EnsureChildControls();
			IssueQuery(QueryTextBox.Text, ColumnList.SelectedValue, 0, PickerDialog.ResultControl.PageSize);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			EnsureChildControls();
		}

		protected override void CreateChildControls()
		{
			ColumnList = new DropDownList { ID = "ColumnList" };
			QueryTextBox = new TextBox { ID = "QueryText" };
			searchButton = new Button { ID = "SearchButton", Text = "Search" };
			searchButton.Click += (s, e) => ExecuteQuery();
			Controls.Add(ColumnList);
			Controls.Add(new LiteralControl(" "));
			Controls.Add(QueryTextBox);
			Controls.Add(new LiteralControl(" "));
			Controls.Add(searchButton);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			var defaultSearch = Page.Request.QueryString["DefaultSearch"];
			if (!Page.IsPostBack && !string.IsNullOrEmpty(defaultSearch) && PickerDialog.Results == null)
			{
				QueryTextBox.Text = defaultSearch;
				ExecuteQuery();
			}
		}
	}

	/// <summary>The result part of a picker dialog: shows PickerDialog.Results and posts the chosen row indexes.</summary>
	public abstract partial class PickerResultControlBase : Control, INamingContainer
	{
		public PickerDialog PickerDialog { get; internal set; }
		public int PageSize { get; set; } = 100;

		internal IEnumerable<int> SelectedRowIndexes()
		{
			var values = Page.Request.Form.GetValues(UniqueID + "$Selection");
			if (values == null) yield break;
			foreach (var v in values)
			{
				int i;
				if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) yield return i;
			}
		}
	}

	/// <summary>Shows the result rows as a table: the columns ColumnNames (headed ColumnDisplayNames, ColumnWidths wide), a choice box per row.</summary>
	public partial class TableResultControl : PickerResultControlBase
	{
		public ArrayList ColumnDisplayNames { get; } = new ArrayList();
		public ArrayList ColumnNames { get; } = new ArrayList();
		public ArrayList ColumnWidths { get; } = new ArrayList();

		protected override void Render(HtmlTextWriter output)
		{
			var results = PickerDialog == null ? null : PickerDialog.Results;
			if (results == null) return;
			if (results.Rows.Count == 0)
			{
				if (string.IsNullOrEmpty(PickerDialog.ErrorMessage)) output.Write("<p>No results were found.</p>");
				return;
			}
			var multi = PickerDialog.EditorControl.MultiSelect;
			output.AddAttribute(HtmlTextWriterAttribute.Class, "ms-pickerresulttable");
			output.RenderBeginTag(HtmlTextWriterTag.Table);
			output.RenderBeginTag(HtmlTextWriterTag.Tr);
			output.RenderBeginTag(HtmlTextWriterTag.Th);
			output.RenderEndTag();
			for (int c = 0; c < ColumnNames.Count; c++)
			{
				if (c < ColumnWidths.Count) output.AddAttribute(HtmlTextWriterAttribute.Width, Convert.ToString(ColumnWidths[c], CultureInfo.InvariantCulture));
				output.RenderBeginTag(HtmlTextWriterTag.Th);
				output.WriteEncodedText(Convert.ToString(c < ColumnDisplayNames.Count ? ColumnDisplayNames[c] : ColumnNames[c], CultureInfo.CurrentCulture));
				output.RenderEndTag();
			}
			output.RenderEndTag();
			for (int r = 0; r < results.Rows.Count; r++)
			{
				var row = results.Rows[r];
				output.RenderBeginTag(HtmlTextWriterTag.Tr);
				output.RenderBeginTag(HtmlTextWriterTag.Td);
				output.AddAttribute(HtmlTextWriterAttribute.Type, multi ? "checkbox" : "radio");
				output.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID + "$Selection");
				output.AddAttribute(HtmlTextWriterAttribute.Value, r.ToString(CultureInfo.InvariantCulture));
				output.RenderBeginTag(HtmlTextWriterTag.Input);
				output.RenderEndTag();
				output.RenderEndTag();
				foreach (var name in ColumnNames)
				{
					var column = Convert.ToString(name, CultureInfo.InvariantCulture);
					output.RenderBeginTag(HtmlTextWriterTag.Td);
					if (results.Columns.Contains(column)) output.WriteEncodedText(Convert.ToString(row[column], CultureInfo.CurrentCulture));
					output.RenderEndTag();
				}
				output.RenderEndTag();
			}
			output.RenderEndTag();
		}
	}
}
