using System;
using System.IO;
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
			while (!Directory.Exists(Path.Combine(dir.FullName, "003_ZalvetraatSharePointMPSTemplate"))) dir = dir.Parent;
			SPFarm.Local.AddDefinitionFolder(Path.Combine(dir.FullName, "003_ZalvetraatSharePointMPSTemplate", "TEMPLATE"));
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			var site = app.Sites.Add("/", "owner", "owner@127.0.0.1");

			var template = site.GetWebTemplates(1033)["MPSTEMPLATE#0"];
			var web = site.RootWeb.Webs.Add("meeting", "Meeting", "", 1033, template, false, false);

			Assert.Equal("MPS", web.WebTemplate);
			Assert.Equal(0, web.Configuration);
			Assert.Equal("MPS", site.OpenWeb(web.ID).WebTemplate);
		}
	}
}
