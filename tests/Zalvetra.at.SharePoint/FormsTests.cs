/*
 * Runs BaseForm-derived list forms through the ASP.NET page lifecycle without a web server. Run
 * puts a TestForm inside a HostPage, sets the current HttpContext and SPContext for the list, mode
 * and item, processes the request and returns the rendered HTML. Save builds a query string that
 * ASP.NET reads as a postback, because it carries __EVENTTARGET, and that clicks the upper save
 * button with a Title value. The tests cover saving, duplicate refusal, display mode, lookup
 * pre-fill from a Source URL's SelectedID, redirection, and the field iterator's exclude list.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;
using Zalvetra.at.SharePoint.Controls;
using Zalvetra.at.SharePoint.Forms;

namespace Zalvetra.Tests.SharePoint
{
	public class FormsTests
	{
		/// <summary>A list form view as a project's .ascx declares it: the controls BaseForm expects.</summary>
		public class TestForm : BaseForm
		{
			/// <summary>
			/// Set by the OnValidSave and OnInvalidSave overrides, so a test can see which way a
			/// save went.
			/// </summary>
			public bool Saved, Refused;

			public TestForm()
			{
				// The posted names in Save are built from these IDs ("Form", "UpperSaveButton",
				// "ListFieldIterator"), so renaming a control stops the postback from reaching it.
				ID = "Form";
				// The duplicate check on a save compares this field, here Title.
				UniqueField = "Title";
				Controls.Add(PanelInformationBar = new Panel { ID = "PanelInformationBar" });
				Controls.Add(UpperSaveButton = new SaveButtonEx { ID = "UpperSaveButton" });
				Controls.Add(ListFieldIterator = new ListFieldIteratorEx { ID = "ListFieldIterator" });
				Controls.Add(LowerSaveButton = new SaveButtonEx { ID = "LowerSaveButton" });
			}

			/// <summary>
			/// AllowRedirection is set before base.OnInit, so it is in place when the base runs;
			/// any Stay parameter turns redirection off.
			/// </summary>
			protected override void OnInit(EventArgs e) { AllowRedirection = Request.QueryString["Stay"] == null; base.OnInit(e); }
			protected override void OnValidSave() { Saved = true; }
			protected override void OnInvalidSave() { Refused = true; }
		}

		class HostPage : Page
		{
			public readonly TestForm Form = new TestForm();
			public SPContext Item;
			protected override void OnInit(EventArgs e)
			{
				// Event validation is off because the posted values do not come from a page
				// rendered by an earlier request.
				EnableEventValidation = false;
				var form = new HtmlForm { ID = "aspnetForm" };
				Controls.Add(form);
				form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
				form.Controls.Add(Form);
				base.OnInit(e);
			}
		}

		/// <summary>Runs a form page for the list in the mode (the item's form when id > 0) through ASP.NET's page lifecycle.</summary>
		static string Run(SPWeb web, SPList list, SPControlMode mode, int id, string query, out HostPage page)
		{
			// These AppDomain keys give the request processing an application path, virtual root
			// and id outside a hosting server.
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			AppDomain.CurrentDomain.SetData(".appId", "tests");
			var output = new StringWriter();
			// The request path is Form.aspx under the list's root folder, and the query argument
			// becomes the request's query string.
			var http = new HttpContext(new HttpRequest("Form.aspx", "http://127.0.0.1" + list.RootFolder.ServerRelativeUrl + "/Form.aspx", query), new HttpResponse(output));
			// HttpContext.Current is cleared in finally, so a failing run does not leave its
			// context to the next test.
			HttpContext.Current = http;
			try
			{
				// ItemId 0 is used for New mode; a positive id opens that item in Edit or Display
				// mode.
				page = new HostPage { Item = new SPContext(web) { List = list, ItemId = id, FormContext = new SPFormContext(mode) } };
				SPContext.SetCurrent(page.Item);
				((IHttpHandler)page).ProcessRequest(http);
			}
			finally
			{
				HttpContext.Current = null;
			}
			return output.ToString();
		}

		static string Save(string title)
		{
			// An empty __EVENTTARGET plus the save button's name with the value Speichern fires
			// its click, and the Title text box gets the title. The title is not URL-encoded, so
			// callers pass plain words.
			return "__EVENTTARGET=&" + HttpUtility.UrlEncode("Form$UpperSaveButton$diidIOSaveItem") + "=Speichern&" + HttpUtility.UrlEncode("Form$ListFieldIterator$Title$TextField") + "=" + title;
		}

		/// <summary>Job 7: a BaseForm saves a new item, refuses a duplicate in its unique field with the resource text, shows no save button in display mode.</summary>
		[Fact]
		public void Form_saves_refuses_a_duplicate_and_hides_save_in_display_mode()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("People", SPListTemplateType.GenericList);
			HostPage page;

			Run(web, list, SPControlMode.New, 0, Save("Ann"), out page);
			Assert.True(page.Form.Saved);
			Assert.Equal(new[] { "Ann" }, Titles(list));

			// A second "Ann" clashes with the unique Title field: nothing is saved, and the page
			// shows the HTML-encoded ErrorNotUnique text of culture 1033.
			var html = Run(web, list, SPControlMode.New, 0, Save("Ann"), out page);
			Assert.True(page.Form.Refused);
			Assert.False(page.Form.Saved);
			Assert.Equal(new[] { "Ann" }, Titles(list));
			var notUnique = new ResourceManager("Zalvetra.at.SharePoint.Resources.Zalvetra.SharePoint", typeof(BaseForm).Assembly).GetString("ErrorNotUnique", CultureInfo.GetCultureInfo(1033));
			Assert.Contains(HttpUtility.HtmlEncode(notUnique), html);

			var id = list.Items[0].ID;
			// Editing the item that already holds "Ann" saves, so the uniqueness check passes over
			// the item itself.
			Run(web, list, SPControlMode.Edit, id, Save("Ann"), out page);
			Assert.True(page.Form.Saved);

			// Display mode gets no postback data and renders the title without the save button.
			html = Run(web, list, SPControlMode.Display, id, "", out page);
			Assert.Contains("Ann", html);
			Assert.DoesNotContain("UpperSaveButton", html);
		}

		static string[] Titles(SPList list)
		{
			var titles = new System.Collections.Generic.List<string>();
			foreach (SPListItem item in list.Items) titles.Add(item.Title);
			return titles.ToArray();
		}

		[Fact]
		public void New_form_opened_from_another_list_prefills_the_lookup_from_SelectedID()
		{
			var web = LibSite.NewWeb();
			var customers = web.NewList("Customers", SPListTemplateType.GenericList);
			customers.AddItem("A");
			var b = customers.AddItem("B");
			var orders = web.NewList("Orders", SPListTemplateType.GenericList);
			orders.Fields.AddLookup("Customer", customers.ID, false);
			HostPage page;

			// Source points to the Customers view with SelectedID of B, so the new order's lookup
			// is pre-filled with B's id.
			Run(web, orders, SPControlMode.New, 0, "Source=" + HttpUtility.UrlEncode(customers.DefaultViewUrl + "?SelectedID=" + b.ID), out page);
			Assert.Equal(b.ID, new SPFieldLookupValue(Convert.ToString(page.Item.ListItem["Customer"])).LookupId);

			// Without SelectedID in the Source, the lookup stays empty.
			Run(web, orders, SPControlMode.New, 0, "Source=" + HttpUtility.UrlEncode(customers.DefaultViewUrl), out page);
			Assert.Null(page.Item.ListItem["Customer"]);
		}

		/// <summary>A user field names no list id ("UserInfo"); the pre-fill passes over it.</summary>
		[Fact]
		public void Prefill_passes_over_user_fields()
		{
			var web = LibSite.NewWeb();
			var customers = web.NewList("Customers", SPListTemplateType.GenericList);
			var b = customers.AddItem("B");
			var orders = web.NewList("Orders", SPListTemplateType.GenericList);
			// The user field's List attribute is UserInfo rather than a list id. The pre-fill must
			// pass over it and still fill Customer.
			orders.Fields.AddFieldAsXml("<Field Type=\"User\" Name=\"Owner\" DisplayName=\"Owner\" List=\"UserInfo\" />");
			orders.Fields.AddLookup("Customer", customers.ID, false);
			HostPage page;

			Run(web, orders, SPControlMode.New, 0, "Source=" + HttpUtility.UrlEncode(customers.DefaultViewUrl + "?SelectedID=" + b.ID), out page);
			Assert.Equal(b.ID, new SPFieldLookupValue(Convert.ToString(page.Item.ListItem["Customer"])).LookupId);
		}

		/// <summary>The pre-fill runs only when the form opens, so a refused save keeps the picked item; a Source that is no list is skipped.</summary>
		[Fact]
		public void Prefill_only_on_opening_and_only_from_a_list()
		{
			var web = LibSite.NewWeb();
			var customers = web.NewList("Customers", SPListTemplateType.GenericList);
			var a = customers.AddItem("A");
			var b = customers.AddItem("B");
			var orders = web.NewList("Orders", SPListTemplateType.GenericList);
			orders.Fields.AddLookup("Customer", customers.ID, false);
			HostPage page;
			// The query carries both the Source with SelectedID of B and a posted lookup choice of
			// A. The trailing & lets Save's fields follow.
			var query = "Source=" + HttpUtility.UrlEncode(customers.DefaultViewUrl + "?SelectedID=" + b.ID) + "&" + HttpUtility.UrlEncode("Form$ListFieldIterator$Customer$LookupField") + "=" + a.ID + "&";

			// An empty title is refused, and the rendered selection is still A rather than B,
			// because the pre-fill does not run again on a postback.
			Assert.Contains("selected=\"selected\" value=\"" + a.ID + "\"", Run(web, orders, SPControlMode.New, 0, query + Save(""), out page));
			Assert.True(page.Form.Refused);
			Run(web, orders, SPControlMode.New, 0, query + Save("x"), out page);
			// Saving with a title stores the posted choice A.
			Assert.Equal(a.ID, new SPFieldLookupValue(Convert.ToString(orders.Items[0]["Customer"])).LookupId);

			// A site root, a page that is no list, and a bare query string each still render the
			// lookup field with nothing pre-filled.
			foreach (var source in new[] { "/", "/SitePages/LookupFilter.aspx", "?SelectedID=" + b.ID })
				Assert.Contains("LookupField", Run(web, orders, SPControlMode.New, 0, "Source=" + HttpUtility.UrlEncode(source), out page));
		}

		/// <summary>"Speichern" saves and returns to the Source; with AllowRedirection off the form stays.</summary>
		[Fact]
		public void Save_returns_to_the_Source_unless_redirection_is_off()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("People", SPListTemplateType.GenericList);
			HostPage page;

			Run(web, list, SPControlMode.New, 0, "Source=" + HttpUtility.UrlEncode(list.DefaultViewUrl) + "&" + Save("Ann"), out page);
			// After a save, the response redirects to the Source URL.
			Assert.Equal(list.DefaultViewUrl, page.Response.RedirectLocation);
			Run(web, list, SPControlMode.New, 0, "Stay=1&" + Save("Bob"), out page);
			Assert.True(page.Form.Saved);
			// The Stay parameter turns redirection off, so the item is saved and no redirect is
			// set.
			Assert.Null(page.Response.RedirectLocation);
			Assert.Equal(new[] { "Ann", "Bob" }, Titles(list));
		}

		[Fact]
		public void Field_iterator_excludes_fields_once_and_finds_fields_and_ordinary_controls()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("People", SPListTemplateType.GenericList);
			var iterator = new ListFieldIteratorEx { ItemContext = new SPContext(web) { List = list, FormContext = new SPFormContext(SPControlMode.New) } };

			// Exclusions are kept once each and in order: "Title", then "Body" (the repeated
			// "Title" is skipped), then the Title field (skipped again), giving "Title;#Body".
			iterator.AddExcludeField("Title");
			iterator.AddExcludeField(new[] { "Body", "Title" });
			iterator.AddExcludeField(list.Fields.GetFieldByInternalName("Title"));
			Assert.Equal("Title;#Body", iterator.ExcludeFields);

			var panel = new Panel { ID = "Extra" };
			iterator.Controls.Add(panel);
			// FindControl returns ordinary child controls by ID, and a field's control by the
			// field's internal name.
			Assert.Same(panel, iterator.FindControl("Extra"));
			Assert.IsAssignableFrom<BaseFieldControl>(iterator.FindControl("Title"));
		}
	}
}
