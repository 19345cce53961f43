// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zalvetra.Example
{
	/// <summary>The project's features: activation at start (each at its scope), and the elements SharePoint's pages read
	/// from the active ones (delegate controls, custom actions).</summary>
	public static class Features
	{
		static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/";
		static readonly List<Guid> featureIds = new List<Guid>();

		/// <summary>Activates every feature found in the definition folders (Feature.xml) at its scope on the farm, web application, root site or root web;
		/// hidden features are left to what activates them (stapling).</summary>
		public static void ActivateAll(SPSite site, IEnumerable<string> definitionFolders)
		{
			foreach (var file in definitionFolders.SelectMany(d => Directory.GetFiles(d, "*.xml", SearchOption.AllDirectories))
				.Where(f => Path.GetFileName(f).Equals("Feature.xml", StringComparison.OrdinalIgnoreCase) && !f.Contains("/bin/") && !f.Contains("/obj/")))
			{
				var x = XDocument.Load(file).Root;
				if (x.Name != Ns + "Feature" || string.Equals((string)x.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase)) continue;
				var id = new Guid((string)x.Attribute("Id"));
				switch (((string)x.Attribute("Scope") ?? "Web").ToLowerInvariant())
				{
					case "farm": SPWebService.ContentService.Features.Add(id); break;
					case "webapplication": site.WebApplication.Features.Add(id); break;
					case "site": site.Features.Add(id); break;
					default: site.RootWeb.Features.Add(id); break;
				}
				featureIds.Add(id);
				Console.WriteLine("Activated feature " + (string)x.Attribute("Title") + " (" + id + ", " + (string)x.Attribute("Scope") + ")");
			}
		}

		/// <summary>The active features that apply to a web: farm, web application, site collection and the web's own.</summary>
		public static IEnumerable<SPFeature> Active(SPWeb web)
		{
			var all = SPWebService.ContentService.Features.Cast<SPFeature>()
				.Concat(web.Site.WebApplication.Features.Cast<SPFeature>())
				.Concat(web.Site.Features.Cast<SPFeature>())
				.Concat(web.Features.Cast<SPFeature>());
			return all;
		}

		/// <summary>Elements of one kind (Control, CustomAction, ...) of the active features, as XML.</summary>
		public static IEnumerable<XmlElement> Elements(SPWeb web, string elementType)
		{
			return Active(web).SelectMany(f => f.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
				.Where(e => e.ElementType == elementType).Select(e => (XmlElement)e.XmlDefinition);
		}
	}
}
