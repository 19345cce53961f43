/*
 * Renders a bare ASP.NET page holding an SPRibbon and a RibbonScriptLoader inside a hand-built
 * HTTP and SharePoint context. It then checks the script the loader writes and the command it runs
 * on postback. TestAction is never placed on the page; the loader is expected to find its commands
 * and emit only the applicable ones. RenderStatusBar is called through the page's PreRender hook,
 * so its script lands in the captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;
using Zalvetra.at.SharePoint.Controls;
using Zalvetra.at.SharePoint.CustomActions;

namespace Zalvetra.Tests.SharePoint
{
	public class RibbonTests
	{
		/// <summary>Ribbon commands of the test assembly, as a project's RibbonAction subclass declares them.</summary>
		public class TestAction : RibbonAction
		{
			/// <summary>
			/// Static, so the test can read calls made by the action instance the loader creates.
			/// Cleared before the postback step.
			/// </summary>
			public static readonly List<string> Called = new List<string>();

			public TestAction()
			{
				RegisterCommand(new CustomActionConfig("Test.Run") { Callback = (arg, page) => Called.Add(arg) });
				// IsApplicable returns false, so Test.Hidden is missing from the emitted command
				// list.
				RegisterCommand(new CustomActionConfig("Test.Hidden") { IsApplicable = () => false, Callback = (arg, page) => Called.Add(arg) });
				// Applicable but disabled: the command is listed, and the enabled check in the
				// script returns false for it.
				RegisterCommand(new CustomActionConfig("Test.Off") { IsEnabled = page => false, CallbackScript = "alert(1)" });
			}
		}

		public class TestLoader : RibbonScriptLoader
		{
			/// <summary>
			/// Read by the constructor when the page builds the loader, so it must be set before
			/// Run.
			/// </summary>
			public static string HiddenIn;
			/// <summary>
			/// With HiddenIn set to "Lists/Tasks" and a request to /Lists/Tasks/AllItems.aspx, the
			/// ribbon is expected to trim Ribbon.Test.Button.
			/// </summary>
			public TestLoader() { HiddenForLists["Ribbon.Test.Button"] = new[] { HiddenIn }; }
		}

		class HostPage : Page
		{
			public Action<Page> PreRender;
			public readonly SPRibbon Ribbon = new SPRibbon { ID = "Ribbon" };
			protected override void OnInit(EventArgs e)
			{
				// Off, so the hand-built postback from the query string is not rejected by event
				// validation.
				EnableEventValidation = false;
				var form = new HtmlForm { ID = "aspnetForm" };
				Controls.Add(form);
				form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
				form.Controls.Add(Ribbon);
				form.Controls.Add(new TestLoader { ID = "Loader" });
				base.OnInit(e);
			}
			protected override void OnPreRender(EventArgs e)
			{
				// Runs the test's hook before base.OnPreRender raises the PreRender event.
				if (PreRender != null) PreRender(this);
				base.OnPreRender(e);
			}
		}

		static string Run(string query, Action<Page> preRender = null)
		{
			HostPage page;
			return Run(query, preRender, out page);
		}

		static string Run(string query, Action<Page> preRender, out HostPage page)
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("Tasks", SPListTemplateType.Tasks);
			// These AppDomain entries give ASP.NET an application path, a virtual root and an id
			// when no web server hosts it.
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			AppDomain.CurrentDomain.SetData(".appId", "tests");
			var output = new StringWriter();
			// The third argument is the query string. For a GET, ASP.NET takes postback fields
			// from it, so the command test posts through the query alone.
			var http = new HttpContext(new HttpRequest("AllItems.aspx", "http://127.0.0.1/Lists/Tasks/AllItems.aspx", query), new HttpResponse(output));
			HttpContext.Current = http;
			try
			{
				SPContext.SetCurrent(new SPContext(web) { List = list });
				((IHttpHandler)(page = new HostPage { PreRender = preRender })).ProcessRequest(http);
			}
			finally
			{
				// Cleared in finally, so a failing page does not leave a current context behind
				// for later tests.
				HttpContext.Current = null;
			}
			return output.ToString();
		}

		[Fact]
		public void Loader_emits_the_applicable_commands_and_runs_the_posted_command()
		{
			HostPage page;
			TestLoader.HiddenIn = "Lists/Tasks";
			var html = Run("", null, out page);
			Assert.True(page.Ribbon.IsTrimmed("Ribbon.Test.Button"));
			Assert.Contains("return ['Test.Run','Test.Off'];", html);
			Assert.Contains("if(commandId === 'Test.Off') { return false; }", html);
			Assert.Contains("__doPostBack('RibbonAction','Test.Run' + getCallbackParam());", html);
			Assert.Contains("function ribbonControllerCanHandleCommand(commandId)", html);
			Assert.Contains("Zalvetra.at.SharePoint.Ribbon.PageComponent.initialize();", html);

			TestAction.Called.Clear();
			// The callback receives the whole event argument, command id and ":7" included.
			Run("__EVENTTARGET=RibbonAction&__EVENTARGUMENT=Test.Run:7");
			Assert.Equal(new[] { "Test.Run:7" }, TestAction.Called);
		}

		/// <summary>The colour call comes only with a colour; title and text stay inside their script strings.</summary>
		[Fact]
		public void StatusBar_colour_is_set_only_for_a_colour_other_than_default()
		{
			var html = Run("", page => RibbonScriptLoader.RenderStatusBar(page, "Saved", "All done", StatusBar.StatusBarColor.Red));
			// Title and text go in as single-quoted script strings, followed by true.
			Assert.Contains("SP.UI.Status.addStatus('Saved', 'All done', true);", html);
			Assert.Contains("SP.UI.Status.setStatusPriColor(sid, 'red');", html);

			html = Run("", page => RibbonScriptLoader.RenderStatusBar(page, "Note", "x", StatusBar.StatusBarColor.Default));
			// With the Default colour, no colour call is emitted.
			Assert.DoesNotContain("setStatusPriColor", html);

			html = Run("", page => RibbonScriptLoader.RenderStatusBar(page, "O'Brien", "Saved for O'Brien", StatusBar.StatusBarColor.Default));
			Assert.Contains("SP.UI.Status.addStatus('O\\u0027Brien', 'Saved for O\\u0027Brien', true);", html);
		}
	}
}
