/*
 * Points the local farm at the solution's MPS template folder, activates a farm feature and
 * creates a site collection, then creates a subweb from MPSTEMPLATE#0. The test checks the
 * subweb's template and configuration on the returned object and on a copy reopened by id. It then
 * gathers the AdditionalPageHead control sources of the activated features: the redirect control
 * must appear on the new web and not on the root web.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Zalvetra.Tests.MPSTemplate
{
	public class SiteTemplateTests
	{
		[Fact]
		public void New_site_from_template_gets_the_web_template_of_its_provisioning_data()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "Zalvetra.sln"))) dir = dir.Parent;
			SPFarm.Local.AddDefinitionFolder(Path.Combine(dir.FullName, "Zalvetra.at.SharePoint.MPSTemplate", "TEMPLATE"));
			SPWebService.ContentService.Features.Add(new Guid("aa7ed434-ecab-493d-88e8-0cdc74ac8818"), true); // the stapler (Farm)
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			var site = app.Sites.Add("/", "owner", "owner@127.0.0.1");

			// The key is the template name and configuration joined by #, so #0 is what later
			// shows up as WebTemplate MPS and Configuration 0.
			var template = site.GetWebTemplates(1033)["MPSTEMPLATE#0"];
			var web = site.RootWeb.Webs.Add("meeting", "Meeting", "", 1033, template, false, false);

			Assert.Equal("MPS", web.WebTemplate);
			Assert.Equal(0, web.Configuration);
			Assert.Equal("MPS", site.OpenWeb(web.ID).WebTemplate);

			// The redirect control goes into the page head of the new web only (stapled feature), not of other webs.
			Func<SPWeb, string[]> pageHead = w => w.Features.Cast<SPFeature>().SelectMany(f => f.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
				.Where(e => e.ElementType == "Control" && ((XmlElement)e.XmlDefinition).GetAttribute("Id") == "AdditionalPageHead").Select(e => ((XmlElement)e.XmlDefinition).GetAttribute("ControlSrc")).ToArray();
			Assert.Equal(new[] { "~/_controltemplates/Zalvetra.at.SharePoint.MPSTemplate/MPSRedirect.ascx" }, pageHead(web));
			Assert.Empty(pageHead(site.RootWeb));
		}
	}
}
