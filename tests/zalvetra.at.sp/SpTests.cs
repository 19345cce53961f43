/*
 * Tests for SharePoint helper classes. NewList creates a web application on a random local port, a
 * root site and a generic list named Things. Add saves titled items into it. The tests cover
 * elevated-privilege callbacks, jAlert script text, tab header rendering, lookup comparison, the
 * field iterator during a full page request, and the unique-field validator, several of them
 * reading SPContext set just before.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Xunit;
using zalvetra.at.sp.Controls;
using zalvetra.at.sp.Controls.Validators;
using zalvetra.at.sp.Security;
using zalvetra.at.sp.Tools;
using zalvetra.at.sp.WebParts;

namespace Zalvetra.Tests.Sp
{
	public class SpTests
	{
		static SPList NewList(out SPWeb web)
		{
			// The port is drawn from 20000 to 59999, so separate calls are unlikely to build two
			// web applications on the same URL.
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			web = app.Sites.Add("/", "owner", "owner@127.0.0.1").RootWeb;
			// Lists.Add returns the new list's Guid, which is then used as the index into
			// web.Lists.
			return web.Lists[web.Lists.Add("Things", "", SPListTemplateType.GenericList)];
		}

		static SPListItem Add(SPList list, string title)
		{
			var item = list.Items.Add();
			item["Title"] = title;
			// Update saves the item, which gives it the ID the tests later compare and pass on.
			item.Update();
			return item;
		}

		[Fact]
		public void Permissions_hand_the_callback_a_reopened_web_and_a_reloaded_item()
		{
			SPWeb web;
			var list = NewList(out web);
			var item = Add(list, "First");
			SPWeb seenWeb = null; SPListItem seenItem = null;
			Permissions.RunWithElevatedPrivileges(item, (w, i) => { seenWeb = w; seenItem = i; });
			Assert.Equal(web.ID, seenWeb.ID);
			// The callback gets a different object that still has the same ID and Title, so the
			// item was loaded again rather than passed through.
			Assert.NotSame(item, seenItem);
			Assert.Equal(item.ID, seenItem.ID);
			Assert.Equal("First", seenItem.Title);

			// an unsaved item and the web-only overload give the callback no item
			Permissions.RunWithElevatedPrivileges(list.Items.Add(), (w, i) => seenItem = i);
			Assert.Null(seenItem);
			Permissions.RunWithElevatedPrivileges(web, (w, i) => { seenWeb = w; seenItem = i; });
			Assert.Equal(web.ID, seenWeb.ID);
			Assert.Null(seenItem);
		}

		[Fact]
		public void JAlerts_popup_script_sets_buttons_and_encodes_texts()
		{
			Assert.Equal("$.alerts.okButton = 'OK'; $.alerts.cancelButton = 'Cancel'; jAlert('Saved','');",
				JAlerts.OpenPopUpScript(JAlerts.PopUpType.Alert, "Saved"));
			Assert.Equal("$.alerts.okButton = ' Save '; $.alerts.cancelButton = ' Cancel '; jPrompt('Name:','Filter1','It\\u0027s',function(n){});",
				JAlerts.OpenPopUpScript(JAlerts.PopUpType.Prompt, "Name:", "It's", "function(n){}", "Filter1", " Save ", " Cancel "));
		}

		[Fact]
		public void TabHeader_renders_image_only_when_set_then_label()
		{
			var withImage = new PlaceHolder();
			new TabHeader("Details", "/_layouts/images/x.png").InstantiateIn(withImage);
			Assert.Equal("/_layouts/images/x.png", ((HtmlImage)withImage.Controls[0]).Src);
			Assert.Equal("Details", ((Label)withImage.Controls[1]).Text);

			var textOnly = new PlaceHolder();
			// With a null image URL only the label is added, so the placeholder holds exactly one
			// control.
			new TabHeader("Details", null).InstantiateIn(textOnly);
			Assert.Single(textOnly.Controls.Cast<Control>());
			Assert.IsType<Label>(textOnly.Controls[0]);
		}

		[Fact]
		public void LookupComparer_compares_by_id_only()
		{
			var values = new[] { new SPFieldLookupValue(1, "a"), new SPFieldLookupValue(1, "b"), new SPFieldLookupValue(2, "a") };
			// Distinct keeps the first value per ID: (1,a) and (2,a) stay, while (1,b) is dropped
			// even though its text differs.
			Assert.Equal(new[] { 1, 2 }, values.Distinct(new LookupComparer()).Select(v => v.LookupId));
		}

		/// <summary>
		/// Hosts the iterator inside a form named aspnetForm. Check runs after the base PreRender,
		/// once the iterator's field controls exist.
		/// </summary>
		class FormPage : Page
		{
			public ListFieldIteratorEx Iterator = new ListFieldIteratorEx { ID = "Fields" };
			public Action Check;
			protected override void OnInit(EventArgs e)
			{
				var form = new HtmlForm { ID = "aspnetForm" };
				Controls.Add(form);
				form.Controls.Add(Iterator);
				base.OnInit(e);
			}
			protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); Check(); }
		}

		[Fact]
		public void ListFieldIteratorEx_finds_the_rendered_field_control_and_adds_excluded_fields_once()
		{
			SPWeb web;
			var list = NewList(out web);
			var item = Add(list, "First");
			var page = new FormPage();
			page.Iterator.AddExcludeField("Status");
			page.Iterator.AddExcludeField(new[] { "Status", "Done" });
			// The second call's repeated Status is not added again, and the names are joined with
			// ";#".
			Assert.Equal("Status;#Done", page.Iterator.ExcludeFields);

			Control title = null, none = null;
			page.Check = () => { title = page.Iterator.FindControl("Title"); none = page.Iterator.FindControl("NoSuchControl"); };
			// These give the runtime an application path and virtual path, so the hand-made
			// HttpContext below can be processed.
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// The query string ID points the edit form at the item just added.
			var http = new HttpContext(new HttpRequest("EditForm.aspx", "http://127.0.0.1/Lists/Things/EditForm.aspx", "ID=" + item.ID), new HttpResponse(new StringWriter()));
			HttpContext.Current = http;
			try
			{
				// Edit mode with List and ListItem set lets the iterator render a field control
				// for Title.
				SPContext.SetCurrent(new SPContext(web) { List = list, ListItem = item, FormContext = new SPFormContext(SPControlMode.Edit) });
				((IHttpHandler)page).ProcessRequest(http);
			}
			finally { HttpContext.Current = null; }
			Assert.IsAssignableFrom<BaseFieldControl>(title);
			Assert.Equal("Title", ((BaseFieldControl)title).FieldName);
			Assert.NotNull(title.Page);
			Assert.Null(none);
		}

		class Validator : UniqueFieldValidator
		{
			/// <summary>
			/// Exposes the protected OnServerValidate so the test can call it with a plain string.
			/// </summary>
			public bool Check(string value) { return OnServerValidate(value); }
		}

		[Fact]
		public void UniqueFieldValidator_rejects_a_value_already_in_the_field()
		{
			SPWeb web;
			var list = NewList(out web);
			var taken = Add(list, "Taken & used");
			SPContext.SetCurrent(new SPContext(web) { List = list });
			try
			{
				var v = new Validator { FieldName = "Title" };
				Assert.False(v.Check("Taken & used"));
				Assert.True(v.Check("Free"));

				// the item being edited keeps its own value; another item may not take it
				SPContext.SetCurrent(new SPContext(web) { List = list, ItemId = taken.ID });
				Assert.True(v.Check("Taken & used"));
				// A second, newly saved item is now the one being edited, so the first item's
				// title counts as taken.
				SPContext.SetCurrent(new SPContext(web) { List = list, ItemId = Add(list, "Other").ID });
				Assert.False(v.Check("Taken & used"));
			}
			finally { SPContext.SetCurrent(null); }
		}
	}
}
