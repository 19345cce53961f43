/*
 * Each test builds its own site on the shared local farm, activates the sample feature, and works
 * on the lists that feature provides. SampleWeb finds the solution folder, registers the feature
 * definitions and activates the feature. Add creates list items and Counts reads each department's
 * fEmployeeCount back from storage. The employee test moves one employee through each kind of
 * change and checks the counts after every step. PageRunner sets a fresh HttpContext and the given
 * SPContext as current, then runs a host page through the page lifecycle so ribbon rendering and
 * postback commands can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Xunit;
using Zalvetra.at.FrameworkSample.Controls;

namespace Zalvetra.Tests.FrameworkSample
{
	public class SampleTests
	{
		/// <summary>A site with the sample's feature (005 Features/FrameworkSample) activated.</summary>
		static SPWeb SampleWeb()
		{
			// Walks up from the test binaries until a folder holds the solution file; there is no
			// stop at the drive root, so with no such file dir becomes null and dir.FullName
			// throws.
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "Zalvetra.sln"))) dir = dir.Parent;
			SPFarm.Local.AddDefinitionFolder(Path.Combine(dir.FullName, "Zalvetra.at.FrameworkSample", "Features"));
			// A random port gives each call its own web application URL on the shared farm, so its
			// root site does not meet the sites of earlier tests.
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			var site = app.Sites.Add("/", "owner", "owner@127.0.0.1");
			// Activates the sample feature by its id; the tests then open its Departments and
			// Employees lists by URL.
			site.Features.Add(new Guid("bbb1928e-5944-4ded-bb22-75d069f65424"));
			return site.RootWeb;
		}

		static SPListItem Add(SPList list, string title, string department)
		{
			var item = list.Items.Add();
			item["Title"] = title;
			// A null department leaves the lookup unset rather than writing an empty value.
			if (department != null) item["fLookupDepartment"] = department;
			item.Update();
			return item;
		}

		static int[] Counts(SPList departments, params SPListItem[] items)
		{
			// Rereads each department by ID so the counts come from storage, not from the item
			// objects held by the caller; Convert.ToInt32 turns a null count into 0.
			return items.Select(d => Convert.ToInt32(departments.GetItemById(d.ID)["fEmployeeCount"])).ToArray();
		}

		[Fact]
		public void EmployeeReceiver_counts_add_move_clear_and_delete()
		{
			var web = SampleWeb();
			var departments = web.GetList("Lists/Departments");
			var employees = web.GetList("Lists/Employees");
			var sales = Add(departments, "Sales", null);
			var it = Add(departments, "IT", null);

			// Lookup values use the "ID;#Title" form, for example "3;#Sales" for the item with ID
			// 3.
			var ann = Add(employees, "Ann", sales.ID + ";#Sales");
			Add(employees, "Bob", null);
			Assert.Equal(new[] { 1, 0 }, Counts(departments, sales, it));

			// Each step reloads Ann before changing her, so the update starts from what was
			// stored.
			ann = employees.GetItemById(ann.ID);
			ann["fLookupDepartment"] = it.ID + ";#IT";
			ann.Update();
			Assert.Equal(new[] { 0, 1 }, Counts(departments, sales, it));

			ann = employees.GetItemById(ann.ID);
			ann["Title"] = "Ann B.";
			ann.Update();
			Assert.Equal(new[] { 0, 1 }, Counts(departments, sales, it));

			ann = employees.GetItemById(ann.ID);
			// An empty string clears the lookup, which takes Ann off IT's count as well.
			ann["fLookupDepartment"] = "";
			ann.Update();
			Assert.Equal(new[] { 0, 0 }, Counts(departments, sales, it));

			ann = employees.GetItemById(ann.ID);
			ann["fLookupDepartment"] = sales.ID + ";#Sales";
			ann.Update();
			// Ann is first moved back to Sales so the delete has a count to remove; after it both
			// counts are zero again.
			employees.GetItemById(ann.ID).Delete();
			Assert.Equal(new[] { 0, 0 }, Counts(departments, sales, it));
		}

		/// <summary>The Employee content type names 005's EmployeeForm template (ControlTemplates) for its forms.</summary>
		[Fact]
		public void Employee_content_type_names_its_form_templates()
		{
			var ct = SampleWeb().GetList("Lists/Employees").ContentTypes["Employee"];
			Assert.Equal(new[] { "EmployeeForm", "EmployeeForm", "EmployeeForm" }, new[] { ct.NewFormTemplateName, ct.EditFormTemplateName, ct.DisplayFormTemplateName });
		}

		[Fact]
		public void AddEmployee_command_redirects_to_employees_new_form_with_selected_department()
		{
			var web = SampleWeb();
			var departments = web.GetList("Lists/Departments");
			var sales = Add(departments, "Sales", null);
			var source = HttpUtility.UrlEncode("/Lists/Departments/AllItems.aspx");
			// Makes the departments list and the Sales item the current list and item of a display
			// form.
			var context = new SPContext(web) { List = departments, ListItem = sales, FormContext = new SPFormContext(SPControlMode.Display) };

			// A plain request: the ribbon command id appears in the page's script and nothing
			// redirects.
			var html = PageRunner.Run(context, "/Lists/Departments/DispForm.aspx", "ID=" + sales.ID + "&Source=" + source, out var response);
			Assert.Contains("'Zalvetra.PageComponent.Command.AddEmployeeForm'", html);
			Assert.Null(response.RedirectLocation);

			// The postback names RibbonAction as event target and the command as argument; the
			// expected redirect opens the employees' new form in a dialog (IsDlg=1) with a Source
			// that returns to the departments view with Sales selected.
			PageRunner.Run(context, "/Lists/Departments/DispForm.aspx", "ID=" + sales.ID + "&Source=" + source
				+ "&__EVENTTARGET=RibbonAction&__EVENTARGUMENT=Zalvetra.PageComponent.Command.AddEmployeeForm", out response);
			Assert.Equal("/Lists/Employees/NewForm.aspx?Source=" + HttpUtility.UrlEncode("/Lists/Departments/AllItems.aspx?SelectedID=" + sales.ID) + "&IsDlg=1",
				response.RedirectLocation);
		}
	}

	/// <summary>Runs a page holding RibbonScriptController through ASP.NET's page lifecycle in this process.</summary>
	static class PageRunner
	{
		/// <summary>
		/// Builds the form, script manager and ribbon controller before base.OnInit; event
		/// validation is off so the postback written into the query string is accepted.
		/// </summary>
		class HostPage : Page
		{
			protected override void OnInit(EventArgs e)
			{
				EnableEventValidation = false;
				var form = new HtmlForm { ID = "aspnetForm" };
				Controls.Add(form);
				form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
				form.Controls.Add(new RibbonScriptController { ID = "RibbonScriptController" });
				base.OnInit(e);
			}
		}

		public static string Run(SPContext context, string path, string query, out HttpResponse response)
		{
			// Puts the application path, virtual root and id into the app domain data, where the
			// runtime looks for them when no hosting environment has set them.
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			AppDomain.CurrentDomain.SetData(".appId", "tests");
			var output = new StringWriter();
			// The file name passed to HttpRequest is the last segment of path, so
			// "/Lists/Departments/DispForm.aspx" gives "DispForm.aspx"; the response writes into
			// output.
			var http = new HttpContext(new HttpRequest(path.Substring(path.LastIndexOf('/') + 1), "http://127.0.0.1" + path, query), response = new HttpResponse(output));
			HttpContext.Current = http;
			try
			{
				SPContext.SetCurrent(context);
				((IHttpHandler)new HostPage()).ProcessRequest(http);
			}
			finally
			{
				// Only HttpContext.Current is reset; the SPContext set above stays current after
				// the call.
				HttpContext.Current = null;
			}
			return output.ToString();
		}
	}
}
