/*
 * Covers the lookup picker column: its editor, form control, value rendering, search dialog,
 * search CAML and serialized settings, as well as the lookup filter web part and its editor part.
 * The constructor builds a new site for each test. It registers the field type definitions from
 * the solution's TEMPLATE folder, fills a Customers list with three customers that each have a
 * City, and makes Orders the current context list in New mode. Most tests call the controls'
 * lifecycle methods directly. The filter test instead runs a whole page whose static web part
 * connection links the filter to an Orders list view.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Xunit;
using Zalvetra.at.SharePoint.Fields;
using Zalvetra.at.SharePoint.Fields.WebParts.LookupFilter;

namespace Zalvetra.Tests.Fields
{
	public class LookupPickerTests
	{
		/// <summary>
		/// Set by the constructor, which xUnit runs again for each test, so each test sees only its
		/// own site and items.
		/// </summary>
		SPWeb web;
		SPList customers, orders;
		SPListItem alpha, beta, gamma;

		/// <summary>A site with 007's field type registered, a "Customers" list (Title, City) and an "Orders" list as the context list.</summary>
		public LookupPickerTests()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "Zalvetra.sln"))) dir = dir.Parent;
			SPFarm.Local.AddDefinitionFolder(Path.Combine(dir.FullName, "Zalvetra.at.SharePoint.Fields", "TEMPLATE"));
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			web = app.Sites.Add("/", "owner", "owner@127.0.0.1").RootWeb;
			// Lists.Add returns the new list's id, which then indexes Lists to get the list
			// itself.
			customers = web.Lists[web.Lists.Add("Customers", "", SPListTemplateType.GenericList)];
			customers.Fields.Add("City", SPFieldType.Text, false);
			orders = web.Lists[web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
			// Two titles contain "Ltd" and one does not, and every city is different, so a search
			// can be told apart by whether it matched a title or a city.
			alpha = Add("Alpha Ltd", "Wien");
			beta = Add("Beta Ltd", "Graz");
			gamma = Add("Gamma", "Linz");
			// The field control and picker read their web, list and form mode from this current
			// context.
			SPContext.SetCurrent(new SPContext(web) { List = orders, FormContext = new SPFormContext(SPControlMode.New) });
		}

		SPListItem Add(string title, string city)
		{
			var item = customers.Items.Add();
			item["Title"] = title;
			item["City"] = city;
			item.Update();
			return item;
		}

		LookupPickerData Data(bool showAll, params string[] contentTypes)
		{
			// Arguments in order: web, list, lookup column Title, City as extra search column,
			// City as extra display column, ID as id column, single value, the showAll flag, the
			// content type limit and an empty search scope.
			return new LookupPickerData(web.ID, customers.ID, "Title", new[] { "City" }, new[] { "City" }, "ID", false, showAll, contentTypes, "");
		}

		LookupPickerField PickerField()
		{
			// AddFieldAsXml returns the internal name under which the column was stored; List
			// carries the customers id in braces form.
			var name = orders.Fields.AddFieldAsXml("<Field Type=\"LookupPicker\" Name=\"Customer\" DisplayName=\"Customer\" List=\"" + customers.ID.ToString("B") + "\" WebId=\"" + web.ID + "\" ShowField=\"Title\" AdditionalSearchFields=\"City\" />", false, SPAddFieldOptions.Default);
			return (LookupPickerField)orders.Fields.GetFieldByInternalName(name);
		}

		class Form : System.Web.UI.HtmlControls.HtmlForm
		{
			/// <summary>
			/// Exposes the protected OnInit so the form can be initialised without running a
			/// request.
			/// </summary>
			public void Start() { OnInit(EventArgs.Empty); }
		}

		static T Find<T>(Control root, string id) where T : Control
		{
			// Depth-first search that returns the first match or null; a control with the right ID
			// but the wrong type yields null, and its children are not searched.
			return root.Controls.Cast<Control>().Select(c => c.ID == id ? c as T : Find<T>(c, id)).FirstOrDefault(c => c != null);
		}

		/// <summary>The create-column page's editor control, its controls made as its .ascx declares them.</summary>
		class Editor : LookupPickerFieldEditor
		{
			public Editor()
			{
				// Only ListField and MainDisplayColumnField get IDs here; the editor is then
				// placed in a form on a page and the form's OnInit is run.
				WebField = new DropDownList(); ListField = new DropDownList { ID = "ListField" }; MainDisplayColumnField = new DropDownList { ID = "MainDisplayColumnField" }; SearchScope = new DropDownList();
				AdditionalSearchColumnsField = new CheckBoxList(); AdditionalDisplayColumnsField = new CheckBoxList(); ContentTypes = new CheckBoxList();
				AllowMultiValue = new CheckBox(); AllowShowAll = new CheckBox();
				IFC_Scope = new InputFormControl(); IFC_LimitContentTypes = new InputFormControl(); IFC_AdditioanlDisplayFields = new InputFormControl(); IFC_AdditioanlSearchFields = new InputFormControl();
				var form = new Form();
				new Page().Controls.Add(form);
				form.Controls.Add(this);
				form.Start();
			}
			/// <summary>
			/// Runs the editor's OnInit and then loads it from the field; a null field means a new
			/// column is being created.
			/// </summary>
			public void Load(SPField field) { OnInit(EventArgs.Empty); InitializeWithField(field); }
			/// <summary>
			/// Raises the list's change handler as a postback would; Choose depends on this to find
			/// Title and City among the offered columns.
			/// </summary>
			public void PickList(Guid id) { ListField.SelectedValue = id.ToString(); ListField_SelectedIndexChanged(this, EventArgs.Empty); }
			public void Choose(string main, string search, string scope) { MainDisplayColumnField.SelectedValue = main; AdditionalSearchColumnsField.Items.FindByValue(search).Selected = true; SearchScope.SelectedValue = scope; AllowShowAll.Checked = true; }
			/// <summary>
			/// Runs OnPreRender first and then joins the scope label, scope, main column and
			/// whether the web drop-down is enabled, so one string checks all four.
			/// </summary>
			public string Render() { OnPreRender(EventArgs.Empty); return IFC_Scope.LabelText + "|" + SearchScope.SelectedValue + "|" + MainDisplayColumnField.SelectedValue + "|" + WebField.Enabled; }
		}

		[Fact]
		public void Editor_creates_the_column_stores_its_settings_as_attributes_and_keeps_them_on_edit()
		{
			var editor = new Editor();
			editor.Load(null);
			editor.PickList(customers.ID);
			editor.Choose("Title", "City", "Recursive");
			var field = new LookupPickerField(orders.Fields, "LookupPicker", "Customer");
			// True marks the field as new, so the editor writes its settings into it before it is
			// added to the list.
			editor.OnSaveChange(field, true);
			orders.Fields.Add(field);

			var stored = (LookupPickerField)orders.Fields.GetFieldByInternalName("Customer");
			Assert.Contains("Type=\"LookupPicker\"", stored.SchemaXml);
			Assert.Contains("AdditionalSearchFields=\"City\"", stored.SchemaXml);
			Assert.Equal(new object[] { web.ID, customers.ID, "Title", "Recursive", true }, new object[] { stored.LookupWebId, stored.LookupListId, stored.LookupField, stored.SearchScope, stored.AllowShowAll });

			// Editing it again shows the stored scope, and saving keeps it.
			var again = new Editor();
			again.Load(stored);
			// On an existing column the stored scope and main column come back, the label is the
			// German resource text, and the web can no longer be changed.
			Assert.Equal("Suchbereich|Recursive|Title|False", again.Render());
			// False saves onto the existing field; its scope and search columns must stay as they
			// were.
			again.OnSaveChange(stored, false);
			Assert.Equal("Recursive", stored.SearchScope);
			Assert.Equal(new[] { "City" }, stored.AdditionalSearchFields);
		}

		[Fact]
		public void LookupListId_turns_a_list_url_into_the_list_guid_and_keeps_it()
		{
			// List names the lookup list by its web-relative URL instead of a GUID.
			var name = orders.Fields.AddFieldAsXml("<Field Type=\"LookupPicker\" Name=\"ByUrl\" List=\"Lists/Customers\" ShowField=\"Title\" />", false, SPAddFieldOptions.Default);
			var field = (LookupPickerField)orders.Fields.GetFieldByInternalName(name);
			Assert.Equal(customers.ID, field.LookupListId);
			// LookupList then holds the GUID as text, and the web id is filled in even though the
			// XML gave none.
			Assert.Equal(customers.ID, new Guid(field.LookupList));
			Assert.Equal(web.ID, field.LookupWebId);
		}

		[Fact]
		public void Form_control_resolves_typed_text_none_one_or_several_and_saves_the_one()
		{
			// In New mode no item value exists yet; the picker is the control's first child.
			var control = (BaseFieldControl)PickerField().FieldRenderingControl;
			Assert.Null(control.Value);
			var picker = (LookupPicker)control.Controls[0];

			((IPostBackDataHandler)picker).LoadPostData("p", new NameValueCollection { { "p", "Ltd; zzz" } });
			var several = (PickerEntity)picker.Entities[0];
			var none = (PickerEntity)picker.Entities[1];
			Assert.Equal("Multiple matches", several.Description);
			Assert.Equal(new[] { "Alpha Ltd", "Beta Ltd" }, several.MultipleMatches.Cast<PickerEntity>().Select(e => e.DisplayText).ToArray());
			Assert.Equal("No match", none.Description);
			Assert.Empty(none.MultipleMatches);

			// Typed by its city: resolves to the one customer.
			((IPostBackDataHandler)picker).LoadPostData("p", new NameValueCollection { { "p", "Linz" } });
			control.Validate();
			Assert.True(control.IsValid);
			control.UpdateFieldValueInItem();
			Assert.Equal(gamma.ID + ";#Gamma", control.ListItem["Customer"]);

			// Matched by its city alone while its lookup column is empty: still resolves.
			var untitled = customers.Items.Add();
			untitled["City"] = "Salzburg";
			untitled.Update();
			((IPostBackDataHandler)picker).LoadPostData("p", new NameValueCollection { { "p", "Salzburg" } });
			Assert.Equal(new object[] { untitled.ID.ToString(), true }, new object[] { ((PickerEntity)picker.Entities[0]).Key, ((PickerEntity)picker.Entities[0]).IsResolved });
		}

		[Fact]
		public void Multiple_values_display_as_links_to_the_display_form()
		{
			// Two values in "ID;#Title;#ID;#Title" form become two links joined by "; "; each one
			// opens the display form (PageType=4) in a popup and keeps the href for use without
			// script.
			var field = PickerField();
			field.AllowMultipleValues = true;
			var form = web.Url + "/_layouts/listform.aspx?PageType=4&ListId=" + customers.ID + "&ID=";
			Assert.Equal("<a onclick=\"OpenPopUpPage('" + form + alpha.ID + "&RootFolder=*', RefreshPage); return false;\" href=\"" + form + alpha.ID + "&RootFolder=*\">Alpha Ltd</a>; "
				+ "<a onclick=\"OpenPopUpPage('" + form + gamma.ID + "&RootFolder=*', RefreshPage); return false;\" href=\"" + form + gamma.ID + "&RootFolder=*\">Gamma</a>",
				field.GetFieldValueAsHtml(alpha.ID + ";#Alpha Ltd;#" + gamma.ID + ";#Gamma"));
		}

		[Fact]
		public void Dialog_query_control_searches_the_lookup_list_and_returns_picker_entities()
		{
			var dialog = new LookupPickerDialog();
			// The dialog searches with the settings serialized into the editor control's custom
			// property.
			dialog.EditorControl.CustomProperty = LookupPickerData.Serialize(Data(false));
			var query = dialog.QueryControl;

			// With no search text the query only sets an error message asking for a term.
			query.ExecuteQuery();
			Assert.Equal("Bitte Suchbegriff eingeben", dialog.ErrorMessage);
			((TextBox)query.FindControl("QueryText")).Text = "Ltd";
			query.ExecuteQuery();
			// Result columns are the lookup column, the display columns and the id column.
			Assert.Equal(new[] { "Title", "City", "ID" }, dialog.Results.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToArray());
			Assert.Equal(new[] { "Alpha Ltd", "Beta Ltd" }, dialog.Results.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Title"]).ToArray());
			// Row 1 is Beta Ltd: its entity key is the ID as text, it is resolved, and its City is
			// carried in EntityData.
			var entity = query.GetEntity(dialog.Results.Rows[1]);
			Assert.Equal(new object[] { beta.ID.ToString(), "Beta Ltd", true, "Graz" }, new object[] { entity.Key, entity.DisplayText, entity.IsResolved, entity.EntityData["City"] });

			((TextBox)query.FindControl("QueryText")).Text = "zzz";
			query.ExecuteQuery();
			Assert.Equal(0, dialog.Results.Rows.Count);
			Assert.Equal("Keine Übereinstimmung gefunden", dialog.ErrorMessage);

			// The column drop-down offers the search columns; the chosen one limits the search.
			typeof(Control).GetMethod("OnLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(query, new object[] { EventArgs.Empty });
			var columns = (DropDownList)query.FindControl("ColumnList");
			Assert.Equal(new[] { "Title", "City" }, columns.Items.Cast<ListItem>().Select(i => i.Value).ToArray());
			((TextBox)query.FindControl("QueryText")).Text = "Linz";
			// Before City is chosen, "Linz" finds nothing; once City is chosen, it finds Gamma.
			query.ExecuteQuery();
			Assert.Equal(0, dialog.Results.Rows.Count);
			columns.SelectedValue = "City";
			query.ExecuteQuery();
			Assert.Equal("Gamma", (string)dialog.Results.Rows.Cast<System.Data.DataRow>().Single()["Title"]);
		}

		/// <summary>The search: typed text in the lookup or an extra search column, limited to the chosen content types.</summary>
		class CamlPicker : LookupPicker
		{
			/// <summary>
			/// Exposes the protected GetCaml as a string.
			/// </summary>
			public string Caml(string text) { return GetCaml(text).ToString(); }
		}

		[Fact]
		public void Search_caml_ors_the_search_columns_and_ands_the_content_types()
		{
			var picker = new CamlPicker { PickerData = Data(true, "Item") };
			var item = customers.ContentTypes["Item"].Id;
			// The search text is ORed across Title and City with Contains and ANDed with a
			// BeginsWith on the Item content type id; for empty text only the content type
			// condition is left.
			Assert.Equal("<And><Or><Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">Ltd</Value></Contains><Contains><FieldRef Name=\"City\"/><Value Type=\"Text\">Ltd</Value></Contains></Or>"
				+ "<BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type=\"Text\">" + item + "</Value></BeginsWith></And>", picker.Caml("Ltd"));
			Assert.Equal("<BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type=\"Text\">" + item + "</Value></BeginsWith>", picker.Caml(""));
		}

		[Fact]
		public void Picker_data_round_trips_through_its_custom_property()
		{
			// Uses the values the Data helper does not cover: multi-value on, show-all off, a
			// content type and the Recursive scope.
			var copy = LookupPickerData.Deserialize(LookupPickerData.Serialize(new LookupPickerData(web.ID, customers.ID, "Title", new[] { "City" }, new string[0], "ID", true, false, new[] { "0x01" }, "Recursive")));
			Assert.Equal(new object[] { web.ID, customers.ID, "Title", "ID", true, false, "Recursive" }, new object[] { copy.WebID, copy.ListID, copy.LookupField, copy.IDFieldName, copy.AllowMultiValue, copy.AllowShowAll, copy.SearchScope });
			// The lookup column comes first in both lists, so with no extra display columns
			// AllDisplayFields is just Title.
			Assert.Equal(new[] { "Title", "City" }, copy.AllSearchFields);
			Assert.Equal(new[] { "Title" }, copy.AllDisplayFields);
			Assert.Equal(new[] { "0x01" }, copy.ContentTypes);
			// An empty string deserializes to null rather than to default settings.
			Assert.Null(LookupPickerData.Deserialize(""));
		}

		/// <summary>A page with the web part manager, a LookupFilter on Customers and the Orders list view connected to it by its Customer column.</summary>
		class FilterPage : Page
		{
			/// <summary>
			/// Both parts are set before the page runs; OnInit adds the manager first so it is on
			/// the page before the parts that look for it.
			/// </summary>
			public LookupFilter Filter;
			public Microsoft.SharePoint.WebPartPages.ListViewWebPart View;
			protected override void OnInit(EventArgs e)
			{
				var manager = new Microsoft.SharePoint.WebPartPages.SPWebPartManager { ID = "WebPartManager" };
				manager.StaticConnections.Add(new Microsoft.SharePoint.WebPartPages.WebPartConnection { ProviderID = Filter.ID, ConsumerID = View.ID,
					Transformers = { new Microsoft.SharePoint.WebPartPages.TransformableFilterValuesToFilterValuesTransformer { MappedConsumerParameterName = "Customer" } } });
				Controls.Add(manager);
				Controls.Add(Filter);
				Controls.Add(View);
				base.OnInit(e);
			}
			// The test reads the list view (Mono's own WebPart cannot render its tag; the host renders the filter's).
			protected override void Render(HtmlTextWriter writer) { View.RenderControl(writer); }
		}

		[Fact]
		public void Lookup_filter_picks_a_value_and_the_connected_list_view_shows_only_its_rows()
		{
			// Adds a Customer lookup on Orders and shows it in the default view, then one order
			// per customer titled "Order <customer>".
			orders.Fields.AddLookup("Customer", customers.ID, false);
			orders.DefaultView.ViewFields.Add("Customer");
			foreach (var c in new[] { alpha, beta, gamma })
			{
				var order = orders.Items.Add();
				order["Title"] = "Order " + c.Title;
				order["Customer"] = c.ID + ";#" + c.Title;
				order.Update();
			}
			var filter = new LookupFilter { ID = "filter", WebID = web.ID, ListID = customers.ID, LookupField = "Title", AdditionalSearchFields = new[] { "City" } };
			Func<string> run = () =>
			{
				var html = new StringWriter();
				// Each run processes a new page and list view around the same filter; it returns
				// the customers whose "Order ..." text appears as a whole cell.
				new FilterPage { Filter = filter, View = new Microsoft.SharePoint.WebPartPages.ListViewWebPart { ID = "orders", ListName = orders.ID.ToString("B") } }
					.ProcessRequest(new System.Web.HttpContext(new System.Web.HttpRequest("", "http://127.0.0.1/SitePages/LookupFilter.aspx", ""), new System.Web.HttpResponse(html)));
				return string.Join(",", new[] { alpha, beta, gamma }.Where(c => html.ToString().Contains(">Order " + c.Title + "<")).Select(c => c.Title));
			};
			// Before any input the filter provides no values.
			Assert.Null(filter.ParameterValues);
			var picker = (LookupPicker)filter.Controls[0];

			// Typed by its city: the view shows only that customer's order; cleared, all of them.
			((IPostBackDataHandler)picker).LoadPostData("p", new NameValueCollection { { "p", "Graz" } });
			// "Graz" matches Beta Ltd only by City, so only Beta's order is shown.
			Assert.Equal("Beta Ltd", run());
			((IPostBackDataHandler)picker).LoadPostData("p", new NameValueCollection { { "p", "" } });
			Assert.Equal("Alpha Ltd,Beta Ltd,Gamma", run());
		}

		[Fact]
		public void Lookup_filter_editor_part_shows_the_parts_settings_and_applies_changes()
		{
			var part = new LookupFilter { ID = "filter", WebID = web.ID, ListID = customers.ID, LookupField = "Title", AdditionalSearchFields = new[] { "City" }, AdditionalDisplayFields = new string[0], ContentTypes = new string[0], SearchScope = "Recursive" };
			// The first editor part is the one that edits this filter's settings.
			var editor = (LookupFilterEditorPart)part.CreateEditorParts()[0];
			// The tool pane hands the part to its editor parts (Mono's EditorPart keeps it in a private field).
			var webPartToEdit = typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic);
			// A part not configured yet: no web chosen, so no lists to offer.
			var blankPart = new LookupFilter { ID = "blank" };
			var blank = (LookupFilterEditorPart)blankPart.CreateEditorParts()[0];
			// A part with no web chosen: after SyncChanges the list drop-down offers only its
			// empty entry.
			webPartToEdit.SetValue(blank, blankPart);
			blank.SyncChanges();
			// Child IDs are the editor part's ID plus a suffix.
			Assert.Equal(new[] { "" }, Find<DropDownList>(blank.Controls[0], blank.ID + "Lists").Items.Cast<ListItem>().Select(i => i.Value).ToArray());
			webPartToEdit.SetValue(editor, part);
			editor.SyncChanges();
			var panel = editor.Controls[0]; // Mono's Part keeps its children in its own (newslot) Controls
			var display = Find<CheckBoxList>(panel, editor.ID + "AdditionalDisplayColumns");
			// SyncChanges has copied the part's settings, so City is already ticked as a search
			// column.
			Assert.True(Find<CheckBoxList>(panel, editor.ID + "AdditionalSearchColumns").Items.FindByValue("City").Selected);
			display.Items.FindByValue("City").Selected = true;
			Find<CheckBox>(panel, editor.ID + "AllowShowAll").Checked = true;
			Find<DropDownList>(panel, editor.ID + "SearchScope").SelectedValue = "FilesOnly";

			// ApplyChanges returns true and writes the edits back to the part, while web, list and
			// lookup column stay as they were.
			Assert.True(editor.ApplyChanges());
			Assert.Equal(new object[] { web.ID, customers.ID, "Title", "City", "City", true, "FilesOnly" },
				new object[] { part.WebID, part.ListID, part.LookupField, part.AdditionalSearchFields.Single(), part.AdditionalDisplayFields.Single(), part.AllowShowAll, part.SearchScope });
		}
	}
}
