// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Zalvetra.Example.Pages
{
	/// <summary>New site (/_layouts/newsbweb.aspx): title, url name, description and the site templates to choose from
	/// (the web templates of the registered definitions); creating the site provisions it from the chosen template.</summary>
	public class NewSitePage : HostPage
	{
		TextBox title, url, description;
		RadioButtonList template;
		Label error;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Title = "New SharePoint Site";
			Html("<h1>" + A(Web.ServerRelativeUrl, Web.Title) + " &gt; New SharePoint Site</h1><table class=\"grid\"><tr><td>Title</td><td>");
			title = Add(new TextBox { ID = "TitleTextBox", Columns = 40 });
			Html("</td></tr><tr><td>Description</td><td>");
			description = Add(new TextBox { ID = "DescriptionTextBox", Columns = 40, TextMode = TextBoxMode.MultiLine });
			Html("</td></tr><tr><td>URL name</td><td>" + H(Web.Url.TrimEnd('/')) + "/");
			url = Add(new TextBox { ID = "UrlTextBox", Columns = 20 });
			Html("</td></tr><tr><td>Select a template</td><td>");
			template = Add(new RadioButtonList { ID = "Template" });
			foreach (var t in SiteTemplates.All()) template.Items.Add(new ListItem(t.Title + " (" + t.Name + ")", t.Name));
			if (template.Items.Count > 0) template.Items[0].Selected = true;
			Html("</td></tr></table>");
			error = Add(new Label { CssClass = "error" });
			var create = Add(new Button { ID = "Create", Text = "Create" });
			create.Click += Create;
			Html(" " + A(Web.ServerRelativeUrl, "Cancel"));
		}

		void Create(object sender, EventArgs e)
		{
			try
			{
				if (string.IsNullOrEmpty(url.Text) || string.IsNullOrEmpty(title.Text)) { error.Text = "Title and URL name are required."; return; }
				var web = Web.Webs.Add(url.Text, title.Text, description.Text, 1033, template.SelectedValue, false, false);
				Response.Redirect(web.ServerRelativeUrl.TrimEnd('/') + "/", false);
			}
			catch (Exception ex)
			{
				error.Text = H(ex.Message);
			}
		}
	}
}
