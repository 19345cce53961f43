// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Zalvetra.Example
{
	/// <summary>Hands one HttpListener request to ASP.NET and writes ASP.NET's status, headers and body back.</summary>
	public class ListenerWorkerRequest : HttpWorkerRequest
	{
		/// <summary>
		/// Listener context: the request is read from it, and its response is written only once, in
		/// Finish.
		/// </summary>
		readonly HttpListenerContext ctx;
		/// <summary>
		/// appPath is the virtual root that MapPath strips off, and physicalDir is the directory it
		/// maps onto. path serves as both the URI path and the file path, because GetPathInfo
		/// always returns an empty string.
		/// </summary>
		readonly string appPath, physicalDir, path;
		/// <summary>
		/// The whole request body, read up front in the constructor.
		/// </summary>
		readonly byte[] body;
		/// <summary>
		/// Buffers every response byte, so Finish knows the total length before anything is sent to
		/// the listener.
		/// </summary>
		readonly MemoryStream output = new MemoryStream();
		/// <summary>
		/// A list rather than a dictionary, so repeated header names each keep their value in the
		/// order they were sent.
		/// </summary>
		readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
		/// <summary>
		/// Stays 200 OK unless SendStatus is called.
		/// </summary>
		int status = 200;
		string statusText = "OK", charset;
		/// <summary>
		/// Set by the first Finish call. A final flush followed by EndOfRequest therefore writes
		/// the response only once.
		/// </summary>
		bool ended;

		public ListenerWorkerRequest(HttpListenerContext ctx, string appPath, string physicalDir, string path)
		{
			this.ctx = ctx;
			this.appPath = appPath;
			this.physicalDir = physicalDir;
			this.path = path;
			// Reading the whole body here lets the preloaded-body methods report it as complete. A
			// request without an entity body gives an empty array, not null.
			using (var ms = new MemoryStream())
			{
				if (ctx.Request.HasEntityBody) ctx.Request.InputStream.CopyTo(ms);
				body = ms.ToArray();
			}
		}

		public override string GetUriPath() { return path; }
		/// <summary>
		/// Url.Query keeps its leading '?'. For example, "?a=1&amp;b=2" gives "a=1&amp;b=2", and an
		/// empty query gives "".
		/// </summary>
		public override string GetQueryString() { var q = ctx.Request.Url.Query; return q.Length > 0 ? q.Substring(1) : ""; }
		public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(GetQueryString()); }
		public override string GetRawUrl() { return ctx.Request.RawUrl; }
		public override string GetHttpVerbName() { return ctx.Request.HttpMethod; }
		/// <summary>
		/// ProtocolVersion is a Version, so 1.1 gives "HTTP/1.1".
		/// </summary>
		public override string GetHttpVersion() { return "HTTP/" + ctx.Request.ProtocolVersion; }
		public override string GetRemoteAddress() { return ctx.Request.RemoteEndPoint.Address.ToString(); }
		public override int GetRemotePort() { return ctx.Request.RemoteEndPoint.Port; }
		public override string GetLocalAddress() { return ctx.Request.LocalEndPoint.Address.ToString(); }
		public override int GetLocalPort() { return ctx.Request.LocalEndPoint.Port; }
		public override string GetServerName() { return ctx.Request.Url.Host; }
		public override string GetAppPath() { return appPath; }
		public override string GetAppPathTranslated() { return physicalDir; }
		public override string GetFilePath() { return path; }
		public override string GetFilePathTranslated() { return MapPath(path); }
		public override string GetPathInfo() { return ""; }
		public override string GetProtocol() { return "http"; }
		public override bool IsSecure() { return false; }

		public override string MapPath(string virtualPath)
		{
			// Example: appPath "/app", physicalDir "C:\site" and virtual path "/APP/Pages/x.aspx"
			// give rel "/Pages/x.aspx" (the prefix match ignores case). A path outside the app
			// root is kept whole.
			var rel = virtualPath.StartsWith(appPath, StringComparison.OrdinalIgnoreCase) ? virtualPath.Substring(appPath.Length) : virtualPath;
			// The leading slash is trimmed because Path.Combine returns a rooted second argument
			// on its own, dropping physicalDir. "/Pages/x.aspx" becomes "C:\site\Pages\x.aspx" on
			// Windows.
			return Path.Combine(physicalDir, rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// The base class maps the index to its header name, which is then looked up in the
		/// listener's headers. A header that is absent gives null.
		/// </summary>
		public override string GetKnownRequestHeader(int index) { return ctx.Request.Headers[GetKnownRequestHeaderName(index)]; }
		public override string GetUnknownRequestHeader(string name) { return ctx.Request.Headers[name]; }
		/// <summary>
		/// Returns name/value pairs only for headers without a known index. Known headers reach
		/// ASP.NET through GetKnownRequestHeader instead.
		/// </summary>
		public override string[][] GetUnknownRequestHeaders()
		{
			var list = new List<string[]>();
			foreach (string name in ctx.Request.Headers.AllKeys)
				if (GetKnownRequestHeaderIndex(name) < 0) list.Add(new[] { name, ctx.Request.Headers[name] });
			return list.ToArray();
		}
		/// <summary>
		/// Only these two variables are answered; every other name gives null.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			switch (name)
			{
				case "HTTPS": return "off";
				case "HTTP_USER_AGENT": return ctx.Request.UserAgent;
				default: return null;
			}
		}

		public override byte[] GetPreloadedEntityBody() { return body; }
		public override int GetPreloadedEntityBodyLength() { return body.Length; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override int GetTotalEntityBodyLength() { return body.Length; }
		/// <summary>
		/// Nothing is left to read, since the whole body was preloaded.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public override void SendStatus(int statusCode, string statusDescription)
		{
			// Only recorded here; nothing reaches the listener before Finish.
			status = statusCode;
			statusText = statusDescription;
			// Mono's HttpResponse leaves the charset out of text/html; ASP.NET sends the response's (from ContentEncoding)
			if (HttpContext.Current != null) charset = HttpContext.Current.Response.Charset;
		}
		/// <summary>
		/// The index is turned into its header name, so Finish can match known and unknown headers
		/// by name alike.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value) { headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value)); }
		public override void SendUnknownResponseHeader(string name, string value) { headers.Add(new KeyValuePair<string, string>(name, value)); }
		public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
		/// <summary>
		/// A negative length means the rest of the file from offset. For example, a 1000-byte file
		/// with offset 200 and length -1 gives an 800-byte buffer.
		/// </summary>
		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (var f = File.OpenRead(filename))
			{
				f.Seek(offset, SeekOrigin.Begin);
				var buf = new byte[length < 0 ? f.Length - offset : length];
				int n = f.Read(buf, 0, buf.Length);
				// Only the n bytes actually read are written.
				output.Write(buf, 0, n);
			}
		}
		public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
		/// <summary>
		/// Earlier flushes leave the bytes buffered; only the final one sends the response.
		/// </summary>
		public override void FlushResponse(bool finalFlush) { if (finalFlush) Finish(); }
		public override void EndOfRequest() { Finish(); }
		public override void CloseConnection() { }

		void Finish()
		{
			if (ended) return;
			ended = true;
			var res = ctx.Response;
			try
			{
				// Status and headers are set before the output stream is written, since the
				// listener response sends its headers with the first body bytes.
				res.StatusCode = status;
				res.StatusDescription = statusText;
				foreach (var h in headers)
				{
					switch (h.Key.ToLowerInvariant())
					{
						// These framing and server headers are dropped because the listener sets
						// its own. The length comes from ContentLength64 below.
						case "content-length": case "transfer-encoding": case "connection": case "keep-alive": case "server": case "date": break;
						// Example: "text/html" with charset "utf-8" becomes "text/html;
						// charset=utf-8". A value that already has charset=, a non-text type, or
						// an empty charset passes unchanged.
						case "content-type": res.ContentType = h.Value.StartsWith("text/") && !h.Value.Contains("charset=") && !string.IsNullOrEmpty(charset) ? h.Value + "; charset=" + charset : h.Value; break;
						case "location": res.RedirectLocation = h.Value; break;
						default: res.Headers.Add(h.Key, h.Value); break;
					}
				}
				res.ContentLength64 = output.Length;
				// Rewound, because the writes left the position at the end.
				output.Position = 0;
				output.CopyTo(res.OutputStream);
				res.OutputStream.Close();
			}
			catch (Exception e)
			{
				// A failure is only logged; the finally block still closes the response.
				Console.Error.WriteLine("response failed: " + e.Message);
			}
			finally
			{
				// Errors from closing are swallowed, so Finish never throws back into ASP.NET.
				try { res.Close(); } catch { }
			}
		}
	}
}
