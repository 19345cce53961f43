/*
 * Shows one SharePoint list view narrowed by configurable filter fields. OnInit resolves the list
 * and view from their titles and builds a FilterControl, creating each configured filter field by
 * reflection. CreateChildControls adds that control and an embedded ListViewWebPart for the
 * resolved list and view. With partial rendering, the list view sits in an UpdatePanel beside
 * hidden link buttons that client script posts back through. OnPreRender replaces the Query
 * element in the list view's XML with the CAML from the FilterControl. List, View, ViewContext and
 * Query are resolved lazily and cached, and the order matters: View needs List, ViewContext needs
 * both, and Query needs fc, which InitFilterControl creates in OnInit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Xml;
using System.Reflection;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using zalvetra.at.sp.Tools;
using Microsoft.SharePoint.Utilities;
using System.Linq.Expressions;
using System.ComponentModel;

namespace zalvetra.at.FilterWebpart
{
	public class Webpart : Microsoft.SharePoint.WebPartPages.WebPart
	{
		/// <summary>
		/// The two titles are the configured values; the remaining fields cache what the getters
		/// resolve. A lookup that finds nothing leaves its field null, so it is tried again on the
		/// next access.
		/// </summary>
		private string _listTitle;
		private string _viewTitle;
		private SPList _list;
		private SPView _view;
		private SPContext _viewcontext;
		private SPQuery _query;

		private int _numberOfColumns = 3;
		/// <summary>
		/// Carries no Personalizable or WebBrowsable attribute, so only code changes it; while
		/// true, CreateChildControls uses the UpdatePanel path.
		/// </summary>
		private bool _enablePartialRendering = true;


		[WebDescription("Enter the title of the list."), Category("Filter"), Personalizable(true), WebBrowsable, WebDisplayName("List: Enter the title of the list.")]
		public string ListTitle
		{
			get
			{
				// Without a configured title, the list of the current SPContext is used, or an
				// empty string when there is none.
				return string.IsNullOrEmpty(_listTitle) ? ((SPContext.Current.List != null) ? SPContext.Current.List.Title : "") : _listTitle;
			}
			set
			{
				_listTitle = value;
			}
		}


		[WebDescription("Enter the title of the view."), WebDisplayName("View: Enter the title of the view."), Personalizable(true), WebBrowsable, Category("Filter")]
		public string ViewTitle
		{
			get
			{
				return string.IsNullOrEmpty(_viewTitle) ? ((SPContext.Current.ViewContext != null && SPContext.Current.ViewContext.View != null) ? SPContext.Current.ViewContext.View.Title : "") : _viewTitle;
			}
			set
			{
				_viewTitle = value;
			}
		}


		/// <summary>
		/// InitFilterControl parses this value: entries are separated by ";#", and each entry may
		/// end its field list with "|Title=name" before the closing bracket.
		/// </summary>
		[WebDescription("e.g. FilterChoiceField[fields=field1;field2];#FilterDateField[fields=field3]"), WebBrowsable, WebDisplayName("Filter Fields: Define the fields you want to display for the drill down (filter details)."), Personalizable(true), Category("Filter")]
		public virtual string FilterFields
		{
			get;
			set;
		}


		[WebDisplayName("Number of columns: Define the number of columns to display the filter details.")]
		[Category("Look and Feel")]
		[WebBrowsable]
		[Personalizable(true)]
		[WebDescription("Define the number of columns to display the filter details.")]
		public int NumberOfColumns
		{
			get
			{
				return _numberOfColumns;
			}
			set
			{
				_numberOfColumns = value;
			}
		}

		public bool EnablePartialRendering
		{
			get
			{
				return _enablePartialRendering;
			}
			set
			{
				_enablePartialRendering = value;
			}
		}


		[Personalizable(true), WebDescription(""), WebBrowsable, WebDisplayName("Expand filter details"), Category("Look and Feel")]
		public bool DisplayFilterDetailsOnDefault
		{
			get;
			set;
		}


		[Category("Look and Feel")]
		[WebBrowsable]
		[WebDisplayName("Display filtermenu")]
		[WebDescription("")]
		[Personalizable(true)]
		public bool DisplayFilterMenu
		{
			get;
			set;
		}


		[Personalizable(true)]
		[WebBrowsable]
		[Category("Look and Feel")]
		[WebDisplayName("Display printbutton")]
		[WebDescription("")]
		public bool DisplayPrintButton
		{
			get;
			set;
		}

		public SPList List
		{
			get
			{
				if (_list == null)
				{
					// Compares titles case-insensitively across all lists of the current web, and
					// the first match wins.
					_list = (from l in SPContext.Current.Web.Lists.Cast<SPList>()
					where l.Title.ToLower() == ListTitle.ToLower()
					select l).FirstOrDefault();
				}
				return _list;
			}
		}

		public SPView View
		{
			get
			{
				if (_view == null && List != null)
				{
					// Resolved only after List is found; matches view titles case-insensitively,
					// first match wins.
					_view = (from v in List.Views.Cast<SPView>()
					where v.Title.ToLower() == ViewTitle.ToLower()
					select v).FirstOrDefault();
				}
				return _view;
			}
		}

		private string OpenToolPaneLink
		{
			get
			{
				return string.Concat("<a href=\"javascript:ShowToolPane2Wrapper('", WebPartManager.EditDisplayMode.Name, "', '129', '", ID, "');\">Open the toolpane</a>");
			}
		}

		public SPContext ViewContext
		{
			get
			{
				if (_viewcontext == null && View != null)
				{
					// The context is bound to the configured view and list rather than the page's
					// own, and is handed to ViewToolBar as its RenderContext.
					_viewcontext = SPContext.GetContext(Context, View.ID, List.ID, SPContext.Current.Web);
				}
				return _viewcontext;
			}
		}

		public SPQuery Query
		{
			get
			{
				if (_query == null)
				{
					// Takes fc's query on first access, so fc must already exist. ViewFields is
					// then rebuilt from the view: a view showing Title and Created gives
					// "<FieldRef Name="Title" /><FieldRef Name="Created" />".
					_query = fc.Query;
					_query.ViewFields = "";
					(from vf in View.ViewFields.Cast<string>()
					select vf).ToList().ForEach(delegate(string vf)
					{
						_query.ViewFields += "<FieldRef Name=\"" + vf + "\" />";
					});
					// Stores the CAML filter in the hidden input hfFilterWebpart as Base64 of its
					// UTF-16 bytes, or leaves it empty when there is no query. This runs only on
					// the first access, because the result is cached.
					hfQuery.InnerHtml = string.Concat(new string[]
					{
						"<input type=\"hidden\" id=\"hfFilterWebpart\" name=\"hfFilterWebpart\" runat=\"server\" value=\"",
						(_query.Query != null) ? Convert.ToBase64String(Encoding.Unicode.GetBytes(_query.Query)) : "",
						"\" />"
					});
				}
				return _query;
			}
		}

		protected bool IsInEditMode
		{
			get
			{
				// Counts as edit mode only when an SPWebPartManager exists, the part isn't
				// standalone, and the display mode allows page design.
				var spwebpartmanager = (SPWebPartManager)WebPartManager.GetCurrentWebPartManager(Page);
				return spwebpartmanager != null && !IsStandalone && spwebpartmanager.GetDisplayMode().AllowPageDesign;
			}
		}

		protected HtmlGenericControl hfQuery = new HtmlGenericControl();

		protected ListViewWebPart lvwp = new ListViewWebPart();

		protected FilterControl fc;
		/// <summary>
		/// Both buttons are created only on the partial-rendering path, and Render uses them only
		/// on that path.
		/// </summary>
		protected LinkButton lbHiddenPBSearch;
		protected LinkButton lbHiddenPBReset;

		private void InitFilterControl()
		{
			// Copies the web part settings into a new FilterControl; accessing List and View here
			// resolves them during OnInit.
			fc = new FilterControl
			{
				List = List,
				View = View,
				EnablePartialRendering = EnablePartialRendering,
				NumberOfColumns = NumberOfColumns,
				DisplayFilterDetailsOnDefault = DisplayFilterDetailsOnDefault,
				DisplayFilterMenu = DisplayFilterMenu,
				DisplayPrintButton = DisplayPrintButton,
				IsInEditMode = IsInEditMode
			};
			if (!string.IsNullOrEmpty(FilterFields) && List != null)
			{
				// The stripped value is written back to the property, so titles lose their spaces
				// as well: "|Title=Start Date" becomes "StartDate".
				FilterFields = FilterFields.Replace(" ", "");
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				string[] entries = Regex.Split(FilterFields, ";#");
				foreach (string entry in entries)
				{
					// An exception in one entry is swallowed, so that entry is not added but the
					// following entries are still processed.
					try
					{
						if (!string.IsNullOrEmpty(entry))
						{
							// The titled form is tried first.
							// "FilterDateField[fields=Created|Title=Datum]" gives filtertype
							// FilterDateField, fields Created and title Datum. The fallback reads
							// fields up to "]", so "FilterChoiceField[fields=a;b]" gives fields
							// "a;b".
							Match match = Regex.Match(entry, "(?<filtertype>[^\\[]*)\\[fields=(?<fields>[^\\|]*)\\|Title=(?<title>[^\\]]*)");
							if (!match.Success)
							{
								match = Regex.Match(entry, "(?<filtertype>[^\\[]*)\\[fields=(?<fields>[^\\]]*)");
							}
							if (match.Success)
							{
								string filtertype = match.Groups["filtertype"].Value;
								string fields = match.Groups["fields"].Value;
								// After the fallback pattern there is no title group; the lookup
								// returns a failed group whose Value is empty, so no explicit
								// title applies.
								string title = match.Groups["title"]?.Value;
								if (!string.IsNullOrEmpty(filtertype) && !string.IsNullOrEmpty(fields))
								{
									// Looks the name up case-insensitively in this assembly's
									// FilterFields namespace without throwing; a type that isn't
									// found or isn't a FilterField subclass is ignored.
									Type type = executingAssembly.GetType(executingAssembly.GetName().Name + ".FilterFields." + filtertype, false, true);
									if (type != null && type.IsSubclassOf(typeof(FilterFields.FilterField)))
									{
										FilterFields.FilterField filterField = (FilterFields.FilterField)Activator.CreateInstance(type);
										// "*" searches all fields with no exclusions. A value
										// containing ";" becomes a list with empty pieces dropped,
										// so "a;b;" gives a and b; any other value names a single
										// field.
										if (fields == "*")
										{
											filterField.SearchAllFields = true;
											filterField.ExcludeFields = new string[0];
										}
										else if (fields.Contains(";"))
										{
											filterField.SearchFields = (from s in fields.Split(new char[]
											{
												';'
											})
											where !string.IsNullOrEmpty(s)
											select s).ToArray();
										}
										else
										{
											filterField.SearchField = fields;
										}
										// Title precedence: the explicit title first; then, for a
										// single field, the display title of the list field whose
										// internal name matches case-insensitively; otherwise the
										// first SearchFields entry if there is one.
										if (!string.IsNullOrEmpty(title))
										{
											filterField.Title = title;
										}
										else if (fields != "*" && !fields.Contains(";"))
										{
											SPField field = (from fi in List.Fields.Cast<SPField>()
											where fi.InternalName.ToLower() == fields.ToLower()
											select fi).FirstOrDefault();
											if (field != null)
											{
												filterField.Title = field.Title;
											}
										}
										else if (filterField.SearchFields.Count() > 0)
										{
											filterField.Title = filterField.SearchFields.First();
										}
										fc.AddAdditionalFilterField(filterField);
									}
								}
							}
						}
					}
					catch
					{
					}
				}
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Fixing the ID before the filter fields are created keeps the client and unique IDs
			// of child controls, such as the hidden buttons, the same on every request.
			ID = "FilterWebpart";
			InitFilterControl();
			Page.ClientScript.RegisterClientScriptInclude(GetType(), "jQuery-1.3.2", "/_layouts/scripts/jquery/jquery-1.3.2.min.js");
			// In print view the script copies this part's outer HTML, hides every child of the
			// form and appends the copy, so only this part remains visible.
			if (Page.Request.QueryString["printview"] == "1")
			{
				Page.ClientScript.RegisterClientScriptBlock(GetType(), "Printview", "jQuery(document).ready(function ($) {\r\n        var listhtml = $(\"#" + ClientID + "\")[0].outerHTML;\r\n        $(\"FORM\").children().css(\"display\", \"none\");\r\n        $(\"FORM\").append(listhtml);\r\n});", addScriptTags: true);
			}
			// Defines these three functions with empty bodies, so any call to them does nothing.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), "OnClickFilter", "\r\n\r\nfunction OnClickFilter(dummy1, dummy2){\r\n}\r\nfunction OnFocusFilter(dummy1) {\r\n}\r\nfunction OnMouseOverFilter(dummy1){\r\n}\r\n", addScriptTags: true);
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			Controls.Add(new ExportToExcel());
			Controls.Add(new Literal
			{
				Text = "<style type='text/css'>.sit-filterfieldtitle{ line-height:19px; float:left; } .ms-toolbar .sit-filterfield{ float:none; } .sit-filterfield{ float:right; }   a.sit-filtershowhide { background: transparent url('/_layouts/images/zalvetra.at.FilterWebpart/nav_down_blue.png') no-repeat right top; padding-right: 20px; margin-right:5px; line-height:16px; display:inline-block; } a.sit-filtershowhide.arrowUp { background: transparent url('/_layouts/images/zalvetra.at.FilterWebpart/nav_up_blue.png') no-repeat right top; }</style>"
			});
			// Without a resolved view only the configuration link is rendered; fc is not added,
			// and OnPreRender and Render skip their work.
			if (View == null)
			{
				Controls.Add(new HtmlGenericControl
				{
					InnerHtml = OpenToolPaneLink + " to configure the web part."
				});
			}
			else
			{
				Controls.Add(fc);
				// Conditional mode refreshes the panel only for triggers that belong to it, such
				// as the hidden buttons registered below as async postback controls.
				UpdatePanel updatePanel = new UpdatePanel
				{
					ID = "UpPanelFilterWebpartListView",
					UpdateMode = UpdatePanelUpdateMode.Conditional
				};
				if (EnablePartialRendering)
				{
					UpdateProgress updateProgress = new UpdateProgress
					{
						AssociatedUpdatePanelID = updatePanel.ID,
						ProgressTemplate = new ProgressTemplate("/_layouts/images/gears_an.gif", "Filter wird angewendet")
					};
					Controls.Add(updateProgress);
				}
				if (string.IsNullOrEmpty(Page.Request.QueryString["printview"]))
				{
					// The toolbar is left out whenever printview has any non-empty value.
					Controls.Add(new ViewToolBar
					{
						RenderContext = ViewContext
					});
				}
				// Both GUIDs are set in braced uppercase form, such as
				// "{6F9619FF-8B86-D011-B42D-00C04FC964FF}".
				lvwp.ListName = List.ID.ToString("B").ToUpper();
				lvwp.ViewGuid = View.ID.ToString("B").ToUpper();
				// Loads the XML generated for this view and sets its toolbar type to None; the
				// ViewToolBar added above supplies the toolbar instead.
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(lvwp.ListViewXml);
				lvwp.ListViewXml = ChangeToolbarType(xmlDocument).OuterXml;
				HtmlGenericControl htmlGenericControl = new HtmlGenericControl();
				// Writes the posted hfExpandDetails value back, attribute-encoded, so that value
				// carries across postbacks; a missing value becomes an empty string.
				htmlGenericControl.InnerHtml = "<input type=\"hidden\" id=\"hfExpandDetails\" name=\"hfExpandDetails\" runat=\"server\" value=\"" + HttpUtility.HtmlAttributeEncode(Convert.ToString(Page.Request.Form["hfExpandDetails"])) + "\" />";
				if (EnablePartialRendering)
				{
					// Rebuilds the current URL without the paging keys Paged and PageFirstRow,
					// URL-encoding every kept key and value:
					// "/x.aspx?printview=1&Paged=TRUE&PageFirstRow=31" becomes
					// "/x.aspx?printview=1".
					string newUrl = Page.Request.Path;
					(from key in Page.Request.QueryString.AllKeys
					select key).ToList().ForEach(delegate(string key)
					{
						if (key != "Paged" && key != "PageFirstRow")
						{
							newUrl += (newUrl.Contains("?") ? "&" : "?");
							newUrl = newUrl + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(Page.Request.QueryString[key]);
						}
					});
					updatePanel.ContentTemplateContainer.Controls.Add(hfQuery);
					updatePanel.ContentTemplateContainer.Controls.Add(htmlGenericControl);
					updatePanel.ContentTemplateContainer.Controls.Add(lvwp);
					lbHiddenPBSearch = new LinkButton
					{
						ID = "lbHiddenPBButtonSearch",
						Text = "Search"
					};
					lbHiddenPBSearch.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
					updatePanel.ContentTemplateContainer.Controls.Add(lbHiddenPBSearch);
					ScriptManager.GetCurrent(Page).RegisterAsyncPostBackControl(lbHiddenPBSearch);
					lbHiddenPBReset = new LinkButton
					{
						ID = "lbHiddenPBButtonReset",
						Text = "Reset"
					};
					lbHiddenPBReset.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
					updatePanel.ContentTemplateContainer.Controls.Add(lbHiddenPBReset);
					ScriptManager.GetCurrent(Page).RegisterAsyncPostBackControl(lbHiddenPBReset);
					Controls.Add(updatePanel);
					// When the page was opened with PageFirstRow, the search function first
					// submits the form to the URL without paging keys. Both functions then post
					// back through their hidden button, passing the sender ID, or an empty string,
					// as the event argument.
					Page.ClientScript.RegisterClientScriptBlock(GetType(), "DoAsynchPostBack", "<script type='text/javascript'>\r\nfunction doAsynchPostBackSearch(senderID)\r\n{\r\n" + (Page.Request.QueryString.AllKeys.Contains("PageFirstRow") ? ("SubmitFormPost('" + SPHttpUtility.EcmaScriptStringLiteralEncode(newUrl) + "');") : "") + "\r\n    if(typeof(senderID) == 'undefined') senderID = '';\r\n    __doPostBack('" + lbHiddenPBSearch.ClientID + "',senderID);\r\n}\r\nfunction doAsynchPostBackReset(senderID)\r\n{\r\n    if(typeof(senderID) == 'undefined') senderID = '';\r\n    __doPostBack('" + lbHiddenPBReset.ClientID + "',senderID);\r\n}\r\n</script>");
				}
				else
				{
					// Without partial rendering the same controls are added directly, outside any
					// UpdatePanel.
					Controls.Add(hfQuery);
					Controls.Add(htmlGenericControl);
					Controls.Add(lvwp);
				}
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (View != null)
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(lvwp.ListViewXml);
				// Runs after postback events have been handled, so the filter read from fc
				// reflects the values just posted.
				lvwp.ListViewXml = ChangeQuery(xmlDocument).OuterXml;
				if (lvwp != null)
				{
					lvwp.GetDesignTimeHtml();
				}
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The hidden buttons may be posted back with any field's ControlID, "SearchClick" or
			// "ResetClick" as the argument, so each pair is registered for event validation;
			// ASP.NET accepts these registrations only during Render.
			base.Render(writer);
			if (View != null && EnablePartialRendering)
			{
				foreach (FilterFields.FilterField filterField in fc.FilterFields)
				{
					Page.ClientScript.RegisterForEventValidation(lbHiddenPBSearch.UniqueID, filterField.ControlID);
					Page.ClientScript.RegisterForEventValidation(lbHiddenPBReset.UniqueID, filterField.ControlID);
				}
				Page.ClientScript.RegisterForEventValidation(lbHiddenPBReset.UniqueID, "ResetClick");
				Page.ClientScript.RegisterForEventValidation(lbHiddenPBSearch.UniqueID, "SearchClick");
			}
		}

		private XmlDocument ChangeQuery(XmlDocument listviewXml)
		{
			// Keeps the view's GroupBy and OrderBy (names compared case-insensitively) but drops
			// the rest of its Query. For example, filter "<Where>…</Where>" with the view's
			// "<OrderBy>…</OrderBy>" gives a new Query of "<Where>…</Where><OrderBy>…</OrderBy>";
			// with no filter, only the ordering and grouping remain.
			XmlNode queryNode = (from XmlElement e in listviewXml.GetElementsByTagName("Query")
			select e).FirstOrDefault();
			string orderAndGroupBy = string.Empty;
			if (queryNode != null)
			{
				XmlNode orderByNode = (from XmlNode n in queryNode.ChildNodes.Cast<XmlNode>()
				where n.Name.ToLower() == "orderby"
				select n).FirstOrDefault();
				if (orderByNode != null)
				{
					orderAndGroupBy = orderByNode.OuterXml;
				}
				XmlNode groupByNode = (from XmlNode n in queryNode.ChildNodes.Cast<XmlNode>()
				where n.Name.ToLower() == "groupby"
				select n).FirstOrDefault();
				if (groupByNode != null)
				{
					// When both elements exist, both are kept next to the new filter, GroupBy
					// first.
					orderAndGroupBy = groupByNode.OuterXml + orderAndGroupBy;
				}
				// Removal assumes the Query element is a direct child of the root element, and the
				// new element is always appended there.
				listviewXml.FirstChild.RemoveChild(queryNode);
			}
			queryNode = listviewXml.CreateNode(XmlNodeType.Element, "Query", "");
			queryNode.InnerXml = ((Query != null && Query.Query != null) ? Query.Query : "") + orderAndGroupBy;
			listviewXml.FirstChild.AppendChild(queryNode);
			// In print view an existing RowLimit is replaced with int.MaxValue (2147483647); when
			// the view has no RowLimit, none is added.
			if (Page.Request.QueryString["printview"] == "1")
			{
				XmlNode rowLimitNode = (from XmlElement e in listviewXml.GetElementsByTagName("RowLimit")
				select e).FirstOrDefault();
				if (rowLimitNode != null)
				{
					listviewXml.FirstChild.RemoveChild(rowLimitNode);
					rowLimitNode = listviewXml.CreateNode(XmlNodeType.Element, "RowLimit", "");
					rowLimitNode.InnerText = int.MaxValue.ToString();
					listviewXml.FirstChild.AppendChild(rowLimitNode);
				}
			}
			return listviewXml;
		}

		private XmlDocument ChangeToolbarType(XmlDocument listviewXml)
		{
			// Only a Toolbar that is a direct child of the root and has a Type attribute is
			// changed.
			XmlNode xmlNode = listviewXml.FirstChild.SelectSingleNode("Toolbar");
			if (xmlNode != null && xmlNode.Attributes["Type"] != null)
			{
				xmlNode.Attributes["Type"].Value = "None";
			}
			return listviewXml;
		}
	}
}
