/*
 * Writes four minimal Feature.xml files, one per scope, each naming ScopeReceiver, into a fresh
 * temporary folder that is registered with the farm, and activates each feature at its scope. On
 * activation, ScopeReceiver asks the base receiver for the web id, site id, web service and web
 * application URL, writing "-" for each one that throws NotImplementedException. The static Seen
 * map keeps one string per scope across all four activations, and the test compares those strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zalvetra.at.SharePoint.Receiver;

namespace Zalvetra.Tests.SharePoint
{
	/// <summary>A project feature receiver noting which scope objects it resolves ("-" where the base throws).</summary>
	public class ScopeReceiver : BaseFeatureReceiver
	{
		public static readonly Dictionary<SPFeatureScope, string> Seen = new Dictionary<SPFeatureScope, string>();

		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			base.FeatureActivated(properties);
			// The values are joined by single spaces in a fixed order: web id, site id, web
			// service, web application URL.
			Seen[properties.Definition.Scope] = string.Join(" ", new Func<object>[] { () => Web.ID, () => Site.ID, () => WebService, () => Webapplication.Url }.Select(Resolve));
		}

		static string Resolve(Func<object> get)
		{
			// Only NotImplementedException becomes "-". Any other exception propagates out of
			// FeatureActivated.
			try { return Convert.ToString(get()); }
			catch (NotImplementedException) { return "-"; }
		}
	}

	public class FeatureReceiverTests
	{
		/// <summary>Job 5: web, site, web service and web application resolved per scope; the scopes the base does not handle throw.</summary>
		[Fact]
		public void Scope_objects_are_resolved_for_each_feature_scope()
		{
			// A new GUID in the folder name keeps each run's definitions apart from earlier ones.
			var dir = Path.Combine(Path.GetTempPath(), "zalvetra-lib-features-" + Guid.NewGuid().ToString("N"));
			var ids = new Dictionary<SPFeatureScope, Guid>();
			foreach (var scope in new[] { SPFeatureScope.Farm, SPFeatureScope.WebApplication, SPFeatureScope.Site, SPFeatureScope.Web })
			{
				ids[scope] = Guid.NewGuid();
				Directory.CreateDirectory(Path.Combine(dir, scope.ToString()));
				File.WriteAllText(Path.Combine(dir, scope.ToString(), "Feature.xml"), string.Format(
					"<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"{0}\" Title=\"Scope\" Scope=\"{1}\" ReceiverAssembly=\"{2}\" ReceiverClass=\"{3}\" />",
					ids[scope], scope, typeof(ScopeReceiver).Assembly.FullName, typeof(ScopeReceiver).FullName));
			}
			SPFarm.Local.AddDefinitionFolder(dir);
			var web = LibSite.NewWeb();
			var app = web.Site.WebApplication;

			SPWebService.ContentService.Features.Add(ids[SPFeatureScope.Farm]);
			app.Features.Add(ids[SPFeatureScope.WebApplication]);
			web.Site.Features.Add(ids[SPFeatureScope.Site]);
			web.Features.Add(ids[SPFeatureScope.Web]);

			var service = SPWebService.ContentService.ToString();
			// At farm scope only the web service resolves, so the string reads "- - " followed by
			// the service and " -".
			Assert.Equal("- - " + service + " -", ScopeReceiver.Seen[SPFeatureScope.Farm]);
			Assert.Equal("- - - " + app.Url, ScopeReceiver.Seen[SPFeatureScope.WebApplication]);
			// Site scope resolves all four values, and web scope must give the very same string.
			Assert.Equal(web.ID + " " + web.Site.ID + " " + service + " " + app.Url, ScopeReceiver.Seen[SPFeatureScope.Site]);
			Assert.Equal(ScopeReceiver.Seen[SPFeatureScope.Site], ScopeReceiver.Seen[SPFeatureScope.Web]);
		}
	}
}
