/*
 * Drives the filter web part through full ASP.NET requests against a new SharePoint site. Site
 * builds a Tasks list with three items and a sorted view. Run sends a GET or a form POST through
 * the Request worker to a WebPartPage holding the part. Post sends the previous response's hidden
 * fields again, with values changed. Each test configures the part through Site.Configure, which
 * runs before the page is processed, then reads the rendered rows, the response headers, the
 * part's CAML or its filter controls. Post reads Site.Html, so it must follow a Run or Post on the
 * same Site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using zalvetra.at.FilterWebpart;
using zalvetra.at.FilterWebpart.FilterFields;

namespace Zalvetra.Tests.FilterWebpart
{
	public class FilterWebpartTests
	{
		/// <summary>The part with its filter control in reach of the test.</summary>
		public class Part : Webpart
		{
			/// <summary>
			/// Exposes the part's fc so tests can read its filter fields and toolbar menu after a
			/// request.
			/// </summary>
			public FilterControl Filter { get { return fc; } }
		}

		/// <summary>A web part page: head, form with script manager, the part.</summary>
		class WebPartPage : Page
		{
			/// <summary>
			/// Set before ProcessRequest; OnInit then places it in the form.
			/// </summary>
			public Part Part;
			protected override void OnInit(EventArgs e)
			{
				// Page.Header is only non-null when an HtmlHead is among the page's controls.
				Controls.Add(new HtmlHead());
				var form = new HtmlForm { ID = "aspnetForm" };
				Controls.Add(form);
				form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
				// Web parts need a WebPartManager on the page, so it is added to the form before
				// the part.
				form.Controls.Add(new Microsoft.SharePoint.WebPartPages.SPWebPartManager { ID = "WebPartManager" });
				form.Controls.Add(Part);
				base.OnInit(e);
			}
		}

		/// <summary>Hands a GET or form POST to ASP.NET and keeps the response.</summary>
		class Request : HttpWorkerRequest
		{
			/// <summary>
			/// body is null for a GET; otherwise it holds the UTF-8 bytes of the url-encoded form.
			/// </summary>
			readonly string path, query; readonly byte[] body;
			public readonly MemoryStream Out = new MemoryStream();
			public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public Request(string path, string query, string form) { this.path = path; this.query = query; body = form == null ? null : Encoding.UTF8.GetBytes(form); }
			static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
			public override string GetUriPath() { return path; }
			public override string GetQueryString() { return query; }
			/// <summary>
			/// An empty query gives the bare path with no trailing "?".
			/// </summary>
			public override string GetRawUrl() { return path + (query == "" ? "" : "?" + query); }
			/// <summary>
			/// The verb follows body, so a POST needs a form string, even an empty one.
			/// </summary>
			public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
			public override string GetHttpVersion() { return "HTTP/1.0"; }
			public override string GetRemoteAddress() { return "127.0.0.1"; }
			public override int GetRemotePort() { return 1; }
			public override string GetLocalAddress() { return "127.0.0.1"; }
			public override int GetLocalPort() { return 80; }
			public override string GetServerName() { return "127.0.0.1"; }
			public override string GetAppPath() { return "/"; }
			public override string GetAppPathTranslated() { return Dir; }
			public override string GetFilePath() { return path; }
			public override string GetFilePathTranslated() { return MapPath(path); }
			public override string GetPathInfo() { return ""; }
			/// <summary>
			/// The leading slash is trimmed so Path.Combine does not treat the virtual path as
			/// rooted and drop the base folder.
			/// </summary>
			public override string MapPath(string virtualPath) { return Path.Combine(Dir, virtualPath.TrimStart('/')); }
			public override string GetKnownRequestHeader(int index)
			{
				// Only a POST reports Content-Type and Content-Length, which ASP.NET needs in
				// order to read the preloaded body as form fields.
				if (body == null) return null;
				return index == HeaderContentType ? "application/x-www-form-urlencoded" : index == HeaderContentLength ? body.Length.ToString() : null;
			}
			public override byte[] GetPreloadedEntityBody() { return body; }
			/// <summary>
			/// The whole body is handed over preloaded, so ASP.NET does not ask to read more.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }
			public override void SendStatus(int statusCode, string statusDescription) { }
			/// <summary>
			/// Headers compares names without case, so tests can look up "Content-Type" however
			/// ASP.NET spells it. A later value for the same name replaces the earlier one.
			/// </summary>
			public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
			public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
			/// <summary>
			/// The response body collects in Out; the file-based send methods write nothing.
			/// </summary>
			public override void SendResponseFromMemory(byte[] data, int length) { Out.Write(data, 0, length); }
			public override void SendResponseFromFile(string filename, long offset, long length) { }
			public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
			public override void FlushResponse(bool finalFlush) { }
			public override void EndOfRequest() { }
		}

		/// <summary>A site with list Tasks (Title, Status, Due, Done; view "All Items" showing them, row limit 2) and three items.</summary>
		class Site
		{
			public SPWeb Web; public SPList List;
			public Part Part; public string Html; public Dictionary<string, string> Headers;
			/// <summary>
			/// Runs on the new part before every request; the default does nothing.
			/// </summary>
			public Action<Part> Configure = p => { };

			public Site()
			{
				// A new web application on a random port from 20000 to 59999, with the root site
				// owned by "owner".
				var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
				Web = app.Sites.Add("/", "owner", "owner@127.0.0.1").RootWeb;
				List = Web.Lists[Web.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
				List.Fields.Add("Status", SPFieldType.Text, false);
				List.Fields.Add("Due", SPFieldType.DateTime, false);
				List.Fields.Add("Done", SPFieldType.Boolean, false);
				// The default view shows the three added fields, sorts by Title and pages at 2
				// rows. Tests raise RowLimit to see all items, or lower it to check that the print
				// view lifts it.
				var view = List.DefaultView;
				foreach (var f in new[] { "Status", "Due", "Done" }) view.ViewFields.Add(f);
				view.Query = "<OrderBy><FieldRef Name=\"Title\" /></OrderBy>";
				view.RowLimit = 2;
				view.Update();
				// Two titles start with "Apple" and two items are Open. Banana has no Due date,
				// which the date tests rely on.
				AddItem("Apple pie", "Open", new DateTime(2024, 1, 10), true);
				AddItem("Apple tart", "Closed", new DateTime(2024, 3, 10), false);
				AddItem("Banana", "Open", null, false);
			}

			public void AddItem(string title, string status, DateTime? due, bool done)
			{
				var item = List.Items.Add();
				// due may be null, which leaves the date field empty.
				item["Title"] = title; item["Status"] = status; item["Due"] = due; item["Done"] = done;
				item.Update();
			}

			/// <summary>Runs the page once (GET when form is null) as the user "owner".</summary>
			public string Run(string query, string form, string page = "/Lists/Tasks/AllItems.aspx")
			{
				// The same AppDomain entries as in the ribbon tests: application path, virtual
				// root and id for ASP.NET.
				AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				AppDomain.CurrentDomain.SetData(".appId", "tests");
				// request validation as SharePoint's web.config sets it (requestValidationMode 2.0): the print view's URL carries CAML
				typeof(HttpRequest).GetField("validateRequestNewMode", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
				var request = new Request(page, query, form);
				var http = new HttpContext(request);
				HttpContext.Current = http;
				// Every request runs as "owner"; the login is cleared in finally together with the
				// HTTP context.
				SPContext.SetCurrentUserLogin("owner");
				// The context points at Tasks and its default view, as on the list's AllItems
				// page.
				SPContext.SetCurrent(new SPContext(Web) { List = List, View = List.DefaultView });
				try
				{
					// A new part on every request. The list and view titles tie it to Tasks and
					// its "All Items" view.
					Part = new Part { ListTitle = "Tasks", ViewTitle = "All Items" };
					Configure(Part);
					((IHttpHandler)new WebPartPage { Part = Part }).ProcessRequest(http);
					// Flushing pushes the buffered response into Request.Out before it is read.
					http.Response.Flush();
				}
				finally { HttpContext.Current = null; SPContext.SetCurrentUserLogin(null); }
				// Html keeps the last response, and Post builds its form from it.
				Headers = request.Headers;
				return Html = Encoding.UTF8.GetString(request.Out.ToArray());
			}

			/// <summary>Posts the last page's hidden fields plus the given name/value pairs (a name is completed from the page's field ending in it; "select" or "select&lt;n&gt;" is the (n-th) dropdown).</summary>
			public string Post(string query, params string[] pairs)
			{
				// Keyed by name, so later pairs replace hidden values of the same name.
				var form = new Dictionary<string, string>();
				foreach (Match m in Regex.Matches(Html, "<input[^>]*type=\"hidden\"[^>]*>"))
					form[Attr(m.Value, "name")] = HttpUtility.HtmlDecode(Attr(m.Value, "value"));
				// Pairs alternate name and value, and each name is completed by FullName.
				for (int i = 0; i < pairs.Length; i += 2) form[FullName(pairs[i])] = pairs[i + 1];
				// Keys and values are url-encoded and joined with & into the POST body.
				return Run(query, string.Join("&", form.Select(kv => HttpUtility.UrlEncode(kv.Key) + "=" + HttpUtility.UrlEncode(kv.Value))));
			}

			string FullName(string name)
			{
				// Names starting with "__", such as the ASP.NET postback fields, or with "hf" are
				// posted unchanged.
				if (name.StartsWith("__") || name.StartsWith("hf")) return name;
				// "select" takes the first select tag and "select1" the one at index 1, so
				// "select" and "select0" name the same dropdown.
				if (name.StartsWith("select")) return Attr(Regex.Matches(Html, "<select[^>]*>")[name == "select" ? 0 : int.Parse(name.Substring(6))].Value, "name");
				// Otherwise the first name attribute in the page that ends with the given text;
				// for example "FilterTextField" finds the search box's full name. First throws if
				// nothing matches.
				return Regex.Matches(Html, "name=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).First(n => n.EndsWith(name));
			}

			static string Attr(string tag, string name)
			{
				// Whitespace must come before the attribute, so "name" does not match the end of
				// another attribute. A missing attribute gives an empty string.
				var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
				return m.Success ? m.Groups[1].Value : "";
			}
		}

		/// <summary>
		/// Two fields follow the search box: a choice on Status and a date on Due titled Due.
		/// Entries are separated by ";#" and options by "|".
		/// </summary>
		const string Fields = "FilterChoiceField[fields=Status];#FilterDateField[fields=Due|Title=Due]";
		/// <summary>
		/// Ids of the part's hidden postback buttons, posted as __EVENTTARGET.
		/// </summary>
		const string SearchButton = "FilterWebpart_lbHiddenPBButtonSearch";
		const string ResetButton = "FilterWebpart_lbHiddenPBButtonReset";

		/// <summary>
		/// Returns the titles found between "&gt;" and "&lt;", in the order given rather than page
		/// order.
		/// </summary>
		static string[] Rows(string html, params string[] titles) { return titles.Where(t => html.Contains(">" + t + "<")).ToArray(); }

		[Fact]
		public void Search_box_and_filter_fields_filter_the_list_view_and_reset_shows_all()
		{
			var site = new Site { Configure = p => p.FilterFields = Fields };
			// Set above the three items, so every row shows without paging.
			site.List.DefaultView.RowLimit = 10;
			site.Run("", null);
			Assert.Equal(new[] { "Apple pie", "Apple tart", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));

			// Asterisks split the term into parts that must all appear, so "*ppl*pi*" matches only
			// "Apple pie".
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "SearchClick", "FilterTextField", "*ppl*pi*");
			Assert.Equal(new[] { "Apple pie" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));

			// The Status dropdown is set to Open. The search box carries "Suchbegriff eingeben",
			// and the expected rows show that it adds no text condition.
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "FilterField_Status", "FilterTextField", "Suchbegriff eingeben", "select", "Open");
			Assert.Equal(new[] { "Apple pie", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));

			site.Post("", "__EVENTTARGET", ResetButton, "__EVENTARGUMENT", "ResetClick");
			Assert.Equal(new[] { "Apple pie", "Apple tart", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));

			// text that is no date in a date box sets no bound
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "SearchClick", "FilterTextField", "Suchbegriff eingeben", "MinValueDate", "next week");
			Assert.Equal(new[] { "Apple pie", "Apple tart", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
		}

		[Fact]
		public void A_text_field_and_two_date_fields_each_keep_their_own_inputs()
		{
			// Two date fields on the same Due column follow a text field on Status.
			// FilterFields[1] is the Status text field, because index 0 is the search box.
			var site = new Site { Configure = p => p.FilterFields = "FilterTextField[fields=Status|Title=Status];#FilterDateField[fields=Due|Title=From];#FilterDateField[fields=Due|Title=To]" };
			site.List.DefaultView.RowLimit = 10;
			site.Run("", null);
			// Posting the control's full UniqueID picks exactly that input; "Clos" matches only
			// the Closed item.
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "SearchClick", site.Part.Filter.FilterFields[1].FilterControl.UniqueID, "Clos");
			Assert.Equal(new[] { "Apple tart" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
		}

		[Fact]
		public void Export_returns_the_filtered_rows_as_an_excel_download()
		{
			// No filter fields are configured, so the part has only the search box.
			var site = new Site();
			site.Run("", null);
			// ExportToExcel is the event target, with "Apple" in the search box; both Apple items
			// are expected in the file.
			site.Post("", "__EVENTTARGET", "ExportToExcel", "FilterTextField", "Apple");
			Assert.StartsWith("application/vnd.ms-excel", site.Headers["Content-Type"]);
			// The file name is a timestamp of 8 and 6 digits, such as 20240131_093000.xls.
			Assert.Matches("attachment;filename=\\d{8}_\\d{6}\\.xls", site.Headers["Content-Disposition"]);
			// Only the content up to the first table end is checked.
			var table = site.Html.Substring(0, site.Html.IndexOf("</table>"));
			Assert.StartsWith("<table", table);
			Assert.Contains(">Status<", table);
			Assert.Equal(new[] { "Apple pie", "Apple tart" }, Rows(table, "Apple pie", "Apple tart", "Banana"));

			// the iqy variant keeps the filter in the user's hidden export view and calls SharePoint's ExportList on it
			site.Run("", null);
			site.Post("iqyExport=1", "__EVENTTARGET", "ExportToExcel", "FilterTextField", "Apple");
			// Exactly one view is titled ExportToExcel followed by the current user's id.
			var view = site.List.Views.Cast<SPView>().Single(v => v.Title == "ExportToExcel" + site.Web.CurrentUser.ID);
			Assert.True(view.Hidden);
			Assert.Contains("<Value Type=\"Text\">Apple</Value>", view.Query);
			// The list and view ids go into the link in braces and upper case, then url-encoded.
			Assert.Contains("Using=_layouts/query.iqy&List=" + HttpUtility.UrlEncode(site.List.ID.ToString("B").ToUpper()) + "&View=" + HttpUtility.UrlEncode(view.ID.ToString("B").ToUpper()), site.Html);
		}

		[Fact]
		public void Print_view_takes_the_query_from_the_url_and_lifts_the_row_limit()
		{
			var site = new Site { Configure = p => p.FilterFields = Fields };
			// With a row limit of 1, the normal page shows only Apple pie, the first by title.
			site.List.DefaultView.RowLimit = 1;
			site.Run("", null);
			Assert.Equal(new[] { "Apple pie" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
			var query = "<Where><Eq><FieldRef Name=\"Status\"/><Value Type=\"Text\">Open</Value></Eq></Where>";
			// printview=1 with a CAML Where in Query: the rows come from that query with the row
			// limit lifted, so both Open items show.
			site.Run("printview=1&Query=" + HttpUtility.UrlEncode(query), null);
			Assert.Equal(new[] { "Apple pie", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
			// The print view hides the form's other content through jQuery.
			Assert.Contains("$(\"FORM\").children().css(\"display\", \"none\")", site.Html);

			// a date value with one more attribute, and a search term with an apostrophe, come back to their fields
			site.AddItem("Baker's bread", "Open", new DateTime(2024, 5, 1), false);
			// The page HTML-encodes the apostrophe, so the expected title is encoded too.
			var titles = new[] { "Apple pie", "Apple tart", "Banana", HttpUtility.HtmlEncode("Baker's bread") };
			// Open and due on or after 2024-02-01: Apple tart is Closed and Apple pie is due
			// earlier, so only Baker's bread remains.
			query = "<Where><And><Geq><FieldRef Name=\"Due\"/><Value Type=\"DateTime\" IncludeTimeValue=\"FALSE\">2024-02-01T00:00:00Z</Value></Geq><Eq><FieldRef Name=\"Status\"/><Value Type=\"Text\">Open</Value></Eq></And></Where>";
			site.Run("printview=1&Query=" + HttpUtility.UrlEncode(query), null);
			Assert.Equal(new[] { titles[3] }, Rows(site.Html, titles));
			// The keyword parameter fills {keyword} in the query; the expected row shows that
			// "Baker's" finds only the added item.
			site.Run("printview=1&Query=" + HttpUtility.UrlEncode("<Where>{keyword}</Where>") + "&keyword=" + HttpUtility.UrlEncode("Baker's"), null);
			Assert.Equal(new[] { titles[3] }, Rows(site.Html, titles));
		}

		[Fact]
		public void Saved_filter_stores_the_query_for_the_user_and_restores_values_and_caption()
		{
			var site = new Site { Configure = p => { p.FilterFields = Fields; p.DisplayFilterMenu = true; } };
			// The storage list is looked up right after this design-mode request, and the list
			// indexer throws for a missing title, so the request must create it.
			site.Run("DisplayMode=Design", null);
			var storage = site.Web.Lists["Tasks - AllItems.aspx - Filter"];

			site.Run("", null);
			// The event argument "doSaveAs" followed by a name saves the current filter under that
			// name, here "Open ones".
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "doSaveAsOpen ones", "FilterTextField", "Suchbegriff eingeben", "select", "Open");
			var saved = storage.Items.Cast<SPListItem>().Single();
			Assert.Equal("Open ones", saved.Title);
			// The User field holds the saving user, compared by lookup id.
			Assert.Equal(site.Web.CurrentUser.ID, new SPFieldUserValue(site.Web, Convert.ToString(saved["User"])).LookupId);
			Assert.Contains("<Eq><FieldRef Name=\"Status\"/><Value Type=\"Text\">Open</Value></Eq>", Convert.ToString(saved["Query"]));

			site.Run("", null);
			// The menu offers the saved filter as "doUseFilter" plus its item id, and links to the
			// storage list.
			Assert.Contains("doUseFilter" + saved.ID, site.Html);
			Assert.Contains(storage.DefaultViewUrl, site.Html);
			// Applying it restores the Status dropdown, which is field 1, and sets the menu
			// caption to the filter's title.
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "doUseFilter" + saved.ID);
			Assert.Equal(new[] { "Apple pie", "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
			Assert.Equal("Open", site.Part.Filter.FilterFields[1].Value);
			Assert.Equal("Open ones", site.Part.Filter.ToolbarMenu.Text);

			// a filter deleted meanwhile is not applied
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "doUseFilter" + (saved.ID + 1));
			Assert.Equal("Predefined filters:", site.Part.Filter.ToolbarMenu.Text);
		}

		[Fact]
		public void Filter_menu_without_storage_list_renders()
		{
			// Adds a FilterToolbarMenu to the part directly, with no FilterFields and no storage
			// list; its "Save filter as" entry must still render.
			var site = new Site { Configure = p => p.Init += (s, e) => p.Controls.Add(new FilterToolbarMenu()) };
			site.Run("", null);
			Assert.Contains("Save filter as", site.Html);
		}

		[Fact]
		public void Caml_from_wildcard_text_boolean_lookup_and_date_fields()
		{
			// Choice fields on the Boolean Done and on a lookup named Owner, plus a date field on
			// Due.
			var site = new Site { Configure = p => p.FilterFields = "FilterChoiceField[fields=Done];#FilterChoiceField[fields=Owner];#FilterDateField[fields=Due]" };
			// Items in the new People list get ids 1 and 2, so Ann is 1 and Bob is 2. Banana
			// points to Bob and the others to Ann.
			var people = site.Web.Lists[site.Web.Lists.Add("People", "", SPListTemplateType.GenericList)];
			foreach (var name in new[] { "Ann", "Bob" }) { var p = people.Items.Add(); p["Title"] = name; p.Update(); }
			site.List.Fields.AddLookup("Owner", people.ID, false);
			var items = site.List.Items.Cast<SPListItem>().ToList();
			foreach (var item in items) { item["Owner"] = item.Title == "Banana" ? "2;#Bob" : "1;#Ann"; item.Update(); }

			site.Run("", null);
			// select0 is Done and select1 is Owner. Posting "1" picks Ann by lookup id, and the
			// date box gets a date-only value.
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "SearchClick", "FilterTextField", "*App*pie*", "select0", "True", "select1", "1", "MinValueDate", "2024-01-01");
			var caml = site.Part.Query.Query;
			// Each wildcard part becomes its own Contains on Title, and the parts are joined with
			// And.
			Assert.Contains("<And><Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">App</Value></Contains><Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">pie</Value></Contains></And>", caml);
			Assert.Contains("<Eq><FieldRef Name=\"Done\"/><Value Type=\"Boolean\">1</Value></Eq>", caml);
			// The lookup is compared by id, through LookupId="TRUE".
			Assert.Contains("<Eq><FieldRef Name=\"Owner\" LookupId=\"TRUE\"/><Value Type=\"Lookup\">1</Value></Eq>", caml);
			// A date-only input is written as midnight UTC in ISO form.
			Assert.Contains("<Geq><FieldRef Name=\"Due\"/><Value Type=\"DateTime\">2024-01-01T00:00:00Z</Value></Geq>", caml);
			// Only Apple pie has both App and pie in its title, Done true, Ann as owner and a Due
			// date on or after 2024-01-01.
			Assert.Equal(new[] { "Apple pie" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));

			// no date chosen: no date condition, so an item without a date is found
			site.Run("", null);
			// Only Owner Bob is chosen. Banana has no Due date and still shows, because no Due
			// condition is built.
			site.Post("", "__EVENTTARGET", SearchButton, "__EVENTARGUMENT", "SearchClick", "FilterTextField", "Suchbegriff eingeben", "select1", "2");
			Assert.DoesNotContain("Due", site.Part.Query.Query);
			Assert.Equal(new[] { "Banana" }, Rows(site.Html, "Apple pie", "Apple tart", "Banana"));
		}

		[Fact]
		public void Configuration_string_gives_typed_filter_fields()
		{
			// The string contains a space before "#", a lower-case type name, "*" for all fields,
			// two fields joined by ";", an unknown type, and FilterControl, which is not a filter
			// field. Partial rendering is off.
			var site = new Site { Configure = p => { p.EnablePartialRendering = false; p.FilterFields = "FilterChoiceField[fields=Status]; #filterdatefield[fields=Due|Title=Fällig];#FilterChoiceField[fields=*|Title=Anywhere];#FilterChoiceField[fields=Status;Done|Title=Both];#NoSuchField[fields=Title];#FilterControl[fields=Title]"; } };
			site.Run("", null);
			// The hfExpandDetails input is expected in the page even without partial rendering.
			Assert.Contains("id=\"hfExpandDetails\"", site.Html);
			var f = site.Part.Filter.FilterFields;
			// the search box comes first, then the configured fields; unknown types are skipped
			Assert.Equal(new[] { "FilterTextField", "FilterChoiceField", "FilterDateField", "FilterChoiceField", "FilterChoiceField" }, f.Select(x => x.GetType().Name));
			// Without a Title option, the title is the field name.
			Assert.Equal("Status", f[1].SearchField);
			Assert.Equal("Status", f[1].Title);
			Assert.Equal("Fällig", f[2].Title);
			// "*" sets SearchAllFields and takes the list's fields. The check keeps only the four
			// named fields, in list order, and no hidden or computed field may appear.
			Assert.True(f[3].SearchAllFields);
			Assert.Equal(new[] { "Title", "Status", "Due", "Done" }, f[3].Fields.Select(x => x.InternalName).Where(n => new[] { "Title", "Status", "Due", "Done" }.Contains(n)));
			Assert.DoesNotContain(f[3].Fields, x => x.Hidden || x.Type == SPFieldType.Computed);
			// Names joined by ";" inside the brackets become several SearchFields.
			Assert.Equal(new[] { "Status", "Done" }, f[4].SearchFields);
			Assert.Equal("Both", f[4].Title);
		}
	}
}
