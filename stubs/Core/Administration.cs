// Plain in-memory stand-in for SharePoint (not SharePoint): farm, web applications, mail settings, JSGrid/Workflow namespaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
	/// <summary>The farm: one per process, holds the web applications and the folders feature/template definitions are read from.</summary>
	public partial class SPFarm
	{
		static readonly SPFarm local = new SPFarm();
		public static SPFarm Local { get { return local; } }

		public List<SPWebApplication> WebApplications { get; } = new List<SPWebApplication>();
		internal List<string> DefinitionFolders { get; } = new List<string>();
		readonly SPIncomingEmailService incoming = new SPIncomingEmailService();

		/// <summary>The host registers a folder holding feature folders (Feature.xml, Elements.xml), fldtypes_*.xml and webtemp_*.xml files.</summary>
		public void AddDefinitionFolder(string path)
		{
			lock (DefinitionFolders)
			{
				var full = Path.GetFullPath(path);
				if (DefinitionFolders.Contains(full)) return;
				DefinitionFolders.Add(full);
			}
			Microsoft.SharePoint.SPDefinitions.Reset();
		}

		public T GetChild<T>() where T : class
		{
			if (typeof(T) == typeof(SPIncomingEmailService)) return incoming as T;
			return null;
		}

		internal IEnumerable<SPSite> AllSites { get { lock (WebApplications) return WebApplications.SelectMany(a => a.Sites.Cast<SPSite>()).ToList(); } }
	}

	public partial class SPIncomingEmailService
	{
		public string ServerDisplayAddress { get; set; }
	}

	public partial class SPServer
	{
		public SPServer(string address) { Address = address; }
		public string Address { get; set; }
	}

	public partial class SPOutboundMailServiceInstance
	{
		public SPOutboundMailServiceInstance(SPServer server) { Server = server; }
		public SPServer Server { get; set; }
	}

	public partial class SPWebService
	{
		static readonly SPWebService contentService = new SPWebService();
		public static SPWebService ContentService { get { return contentService; } }
		public SPFeatureCollection Features { get; }
		public SPWebService() { Features = new SPFeatureCollection(this, SPFeatureScope.Farm); }
	}

	/// <summary>A web application: a root url, its site collections and its mail settings.</summary>
	public partial class SPWebApplication
	{
		public SPWebApplication(SPFarm farm, string url)
		{
			Farm = farm;
			Id = Guid.NewGuid();
			Url = url.TrimEnd('/');
			Sites = new SPSiteCollection(this);
			Features = new SPFeatureCollection(this, SPFeatureScope.WebApplication);
			lock (farm.WebApplications) farm.WebApplications.Add(this);
		}
		public Guid Id { get; }
		public string Url { get; }
		public SPFarm Farm { get; }
		public SPWebService WebService { get { return SPWebService.ContentService; } }
		public SPSiteCollection Sites { get; }
		public SPFeatureCollection Features { get; }
		public SPOutboundMailServiceInstance OutboundMailServiceInstance { get; set; }
		public string OutboundMailSenderAddress { get; set; }
	}

	public partial class SPSiteCollection : IEnumerable<SPSite>
	{
		readonly SPWebApplication app;
		readonly List<SPSite> sites = new List<SPSite>();
		internal SPSiteCollection(SPWebApplication app) { this.app = app; }

		/// <summary>Creates a site collection at siteUrl (absolute, or relative to the web application) with an empty root web.</summary>
		public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
		{
			// This stub adds a second site at an existing URL without complaint, where SharePoint
			// throws because that URL is already taken. It also drops ownerEmail, which SharePoint
			// keeps with the owner.
			var url = siteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? siteUrl.TrimEnd('/') : app.Url + "/" + siteUrl.Trim('/');
			var site = new SPSite(app, url.TrimEnd('/'), ownerLogin);
			lock (app.Farm.WebApplications) sites.Add(site);
			return site;
		}
		public int Count { get { return sites.Count; } }
		public SPSite this[int index] { get { return sites[index]; } }
		public IEnumerator<SPSite> GetEnumerator() { return sites.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}

namespace Microsoft.SharePoint.Workflow
{
	/// <summary>
	/// This stub defines only None, while SharePoint's enum also has further workflow states, such
	/// as Running and Completed.
	/// </summary>
	public enum SPWorkflowState { None = 0 }
}

namespace Microsoft.SharePoint.JSGrid
{
	public enum GridSerializeMode { Full = 0 }
}
