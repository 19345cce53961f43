// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example.Pages
{
	/// <summary>
	/// The host's master page: top navigation, the AdditionalPageHead delegate controls of the active features, and a plain
	/// ribbon row with the custom actions (CommandUI.Ribbon...) that apply to the page. A ribbon button asks the page's
	/// ribbon controller functions (emitted by the project's RibbonScriptLoader) whether it handles the command and runs it.
	/// Buttons whose id the page's code trimmed on the master's SPRibbon (SPRibbon.TrimById) are not shown.
	/// </summary>
	public class HostMaster : MasterPage
	{
		protected PlaceHolder TopNav, AdditionalPageHead, Ribbon;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var ctx = SPContext.Current;
			if (ctx == null || ctx.Web == null) return;
			var web = ctx.Web;
			var root = web.Site.RootWeb;
			TopNav.Controls.Add(new LiteralControl(A(root.ServerRelativeUrl, root.Title) + (web.IsRootWeb ? "" : " &gt; " + A(web.ServerRelativeUrl.TrimEnd('/') + "/", web.Title))
				+ (ctx.List != null ? " &gt; " + A(ctx.List.DefaultViewUrl, ctx.List.Title) : "")));

			// delegate controls: <Control Id="AdditionalPageHead" ControlClass=".." ControlAssembly=".."/> or ControlSrc
			foreach (var el in Features.Elements(web, "Control").Where(x => x.GetAttribute("Id") == "AdditionalPageHead")
				.OrderBy(x => { int s; return int.TryParse(x.GetAttribute("Sequence"), out s) ? s : 0; }))
			{
				Control control;
				if (el.HasAttribute("ControlSrc")) control = Page.LoadControl(el.GetAttribute("ControlSrc"));
				else control = (Control)Activator.CreateInstance(Type.GetType(el.GetAttribute("ControlClass") + ", " + el.GetAttribute("ControlAssembly"), true));
				AdditionalPageHead.Controls.Add(control);
			}

			// ribbon buttons of the custom actions for this page
			var buttons = new Dictionary<Control, string>();
			var location = ctx.FormContext == null ? (ctx.List != null ? "CommandUI.Ribbon.ListView" : "CommandUI.Ribbon")
				: ctx.FormContext.FormMode == SPControlMode.Display ? "CommandUI.Ribbon.DisplayForm"
				: ctx.FormContext.FormMode == SPControlMode.Edit ? "CommandUI.Ribbon.EditForm" : "CommandUI.Ribbon.NewForm";
			foreach (var action in Features.Elements(web, "CustomAction"))
			{
				var loc = action.GetAttribute("Location");
				if (loc != "CommandUI.Ribbon" && loc != location) continue;
				if (!Registered(action, ctx)) continue;
				foreach (XmlElement button in action.GetElementsByTagName("Button"))
				{
					var command = button.GetAttribute("Command");
					var literal = new LiteralControl("<input type=\"button\" disabled=\"disabled\" data-command=\"" + H(command) + "\" value=\"" + H(button.GetAttribute("LabelText")) + "\" onclick=\"hostRibbonCommand('"
						+ HttpUtility.JavaScriptStringEncode(command) + "')\" />");
					Ribbon.Controls.Add(literal);
					buttons[literal] = button.GetAttribute("Id");
				}
			}
			// trimming happens in the controls' PreRender (RibbonScriptLoader), so the buttons are hidden after it
			Page.PreRenderComplete += (s, a) =>
			{
				var ribbon = SPRibbon.GetCurrent(Page);
				foreach (var b in buttons) b.Key.Visible = ribbon == null || !ribbon.IsTrimmed(b.Value);
			};
			Page.ClientScript.RegisterStartupScript(typeof(HostMaster), "ribbon", @"
function hostRibbonCommand(cmd) { if (typeof ribbonControllerCanHandleCommand == 'function' && ribbonControllerCanHandleCommand(cmd)) ribbonControllerHandleCommand(cmd); }
(function () {
  var cmds = typeof ribbonControllerGetGlobalCommands == 'function' ? ribbonControllerGetGlobalCommands() : [];
  var buttons = document.querySelectorAll('input[data-command]');
  for (var i = 0; i < buttons.length; i++) { var c = buttons[i].getAttribute('data-command'); buttons[i].disabled = !(cmds.indexOf(c) >= 0 && ribbonControllerCanHandleCommand(c)); }
})();
", true);
		}

		protected override void OnPreRender(EventArgs e)
		{
			// SharePoint's pages always carry __doPostBack and __EVENTTARGET (the ribbon posts through them)
			Page.ClientScript.GetPostBackEventReference(this, "");
			base.OnPreRender(e);
		}

		/// <summary>RegistrationType/RegistrationId of a custom action: a content type (the item's or one of the list's, by id prefix) or a list template.</summary>
		static bool Registered(XmlElement action, SPContext ctx)
		{
			var type = action.GetAttribute("RegistrationType");
			var id = action.GetAttribute("RegistrationId");
			if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(id)) return true;
			if (ctx.List == null) return false;
			if (type == "List") return ((int)ctx.List.BaseTemplate).ToString() == id;
			if (type == "ContentType")
			{
				var ctId = new SPContentTypeId(id);
				if (ctx.ListItem != null && ctx.ListItem.ID > 0) return ctId.IsParentOf(ctx.ListItem.ContentTypeId);
				return ctx.List.ContentTypes.Cast<SPContentType>().Any(ct => ctId.IsParentOf(ct.Id));
			}
			return false;
		}

		static string H(string s) { return HttpUtility.HtmlEncode(s); }
		static string A(string url, string text) { return "<a href=\"" + H(url) + "\">" + H(text) + "</a>"; }
	}
}
