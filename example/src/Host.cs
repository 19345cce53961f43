// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zalvetra.Example
{
	/// <summary>Lives in the ASP.NET app domain: builds the in-memory farm there (the pages see it) and passes
	/// HttpListener requests to ASP.NET.</summary>
	public class Host : MarshalByRefObject
	{
		HttpListener listener;
		string appDir;

		/// <summary>The site collection at the root of the web application.</summary>
		public static SPSite Site { get; private set; }

		public override object InitializeLifetimeService() { return null; }

		public string Start(int port, string physicalDir, string[] definitionFolders)
		{
			appDir = physicalDir.EndsWith("/") ? physicalDir : physicalDir + "/";
			var url = "http://127.0.0.1:" + port + "/";
			CreateFarm(url, definitionFolders);
			listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			listener.BeginGetContext(OnContext, null);
			return url;
		}

		/// <summary>Farm, web application, root site collection, and the project's definitions and features (no data).</summary>
		static void CreateFarm(string url, string[] definitionFolders)
		{
			var farm = SPFarm.Local;
			foreach (var folder in definitionFolders) farm.AddDefinitionFolder(folder);
			var app = new SPWebApplication(farm, url);
			// outbound mail goes to the SMTP server on this machine; incoming mail domain for list aliases
			app.OutboundMailServiceInstance = new SPOutboundMailServiceInstance(new SPServer("127.0.0.1"));
			app.OutboundMailSenderAddress = "sharepoint@localhost";
			farm.GetChild<SPIncomingEmailService>().ServerDisplayAddress = "localhost";
			Site = app.Sites.Add(url, Environment.UserName, Environment.UserName + "@localhost");
			var web = Site.RootWeb;
			web.Title = "Zalvetra example";
			web.Update();
			Features.ActivateAll(Site, definitionFolders);
		}

		void OnContext(IAsyncResult ar)
		{
			HttpListenerContext ctx = null;
			try { ctx = listener.EndGetContext(ar); }
			catch (Exception e) { Console.Error.WriteLine(e.Message); }
			listener.BeginGetContext(OnContext, null);
			if (ctx == null) return;
			try
			{
				HttpRuntime.ProcessRequest(new ListenerWorkerRequest(ctx, "/", appDir, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath)));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				ctx.Response.StatusCode = 500;
				ctx.Response.Close();
			}
		}
	}
}
