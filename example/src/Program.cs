// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Hosting;

namespace Zalvetra.Example
{
	/// <summary>Console start: lays out the ASP.NET application folder example/run/[ZBUILD/]app (the host's pages, the project's
	/// _layouts and _controltemplates files, bin), creates the ASP.NET app domain and starts the host inside it.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var port = int.Parse(Environment.GetEnvironmentVariable("ZALVETRA_PORT") ?? ConfigurationManager.AppSettings["Port"]);
			var exeDir = AppDomain.CurrentDomain.BaseDirectory;
			var repo = exeDir;
			while (!File.Exists(Path.Combine(repo, "Zalvetra.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
			// one application folder per build folder (ZBUILD), so hosts started from different builds don't share it
			var appDir = Path.Combine(repo, "example", "run", Environment.GetEnvironmentVariable("ZBUILD") ?? "", "app");
			if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
			Copy(Path.Combine(repo, "example", "site"), appDir);

			// what SharePoint deploys from a solution: Layouts/** → /_layouts, ControlTemplates/** → /_controltemplates
			var projects = Directory.GetDirectories(repo).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^[Zz]alvetra\.at\.")).OrderBy(d => d).ToArray();
			foreach (var project in projects)
				foreach (var dir in Directory.GetDirectories(project, "*", SearchOption.AllDirectories))
				{
					var name = Path.GetFileName(dir).ToLowerInvariant();
					if (dir.Contains("/bin/") || dir.Contains("/obj/")) continue;
					if (name == "layouts") Copy(dir, Path.Combine(appDir, "_layouts"));
					if (name == "controltemplates") Copy(dir, Path.Combine(appDir, "_controltemplates"));
				}
			// the stand-in's client files (stubs/Layouts), and the jQuery files the code names, from Debian's libjs-jquery and libjs-jquery-ui
			Copy(Path.Combine(repo, "stubs", "Layouts"), Path.Combine(appDir, "_layouts"));
			var scripts = Path.Combine(appDir, "_layouts", "scripts");
			Directory.CreateDirectory(Path.Combine(scripts, "jquery"));
			File.Copy("/usr/share/javascript/jquery/jquery.min.js", Path.Combine(scripts, "jquery", "jquery-1.3.2.min.js"), true);
			File.Copy("/usr/share/javascript/jquery-ui/jquery-ui.min.js", Path.Combine(scripts, "jQuery", "jquery-ui-1.7.3.custom.min.js"), true);

			var bin = Path.Combine(appDir, "bin");
			Directory.CreateDirectory(bin);
			foreach (var f in Directory.GetFiles(exeDir))
				if (!Path.GetFileName(f).StartsWith("System.") && (f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".pdb")))
					File.Copy(f, Path.Combine(bin, Path.GetFileName(f)), true);

			var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", appDir);
			var url = host.Start(port, appDir, projects);
			Console.WriteLine("Zalvetra example host listening on " + url + " (Ctrl+C stops it)");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var dest = Path.Combine(to, f.Substring(from.Length).TrimStart('/'));
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				File.Copy(f, dest, true);
			}
		}
	}
}
