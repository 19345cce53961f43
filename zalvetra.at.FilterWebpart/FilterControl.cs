/*
 * Renders a SharePoint list filter toolbar: the first filter field sits in the toolbar, and the
 * remaining fields go in a collapsible details table laid out in NumberOfColumns columns, with
 * search and reset buttons and an optional print button and saved-filter menu. Event classifies
 * the current postback as search, reset or none from the posted form. Query turns the filter
 * fields' expressions into a CAML SPQuery over the View, and its setter does the reverse, parsing
 * a CAML string back into field values. ListItems runs that query and can cache the unfiltered
 * result per list and user. OnLoad registers the client functions the buttons call,
 * CreateChildControls builds the layout and applies a Query passed in the URL, and OnPreRender
 * refreshes update panels and builds a print-view link carrying the current query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using zalvetra.at.FilterWebpart.FilterFields;
namespace zalvetra.at.FilterWebpart
{
    /// <summary>
    /// Several members read Page.Request or call EnsureChildControls, so they only work once the
    /// control has been added to a page during a request.
    /// </summary>
    public class FilterControl : WebControl
    {
        /// <summary>
        /// Prefix for CacheName, which appends the list's root folder name and the current user's
        /// ID so each list and user gets a separate cache entry.
        /// </summary>
        private const string cacheName = "FilterWebpartCache";
        private SPList _list = null;
        private SPView _view = null;
        private SPQuery _query = null;
        /// <summary>
        /// Filled once per control instance by ListItems and reused on every later read.
        /// </summary>
        private IEnumerable<SPListItem> _listitems = null;
        /// <summary>
        /// Only created when the print button is rendered; it stays null otherwise, which
        /// OnPreRender checks before calling Update.
        /// </summary>
        public UpdatePanel upPanelPrintButton;
        /// <summary>
        /// private field, which determines the number of columns of the filter webpart
        /// </summary>
        private int _numberOfColumns = 3;
        /// <summary>
        /// Starts false; only when true does ListItems store unfiltered results in the ASP.NET
        /// cache.
        /// </summary>
        private Boolean CacheListItems = false;
        /// <summary>
        /// Built once by ViewFields from the choice filter fields and not rebuilt afterwards.
        /// </summary>
        private List<SPField> viewfields = null;

        /// <summary>
        /// Collects all filter fields to be displayed.
        /// </summary>
        public List<FilterField> FilterFields = new List<FilterField>();
        /// <summary>
        /// The trailing return false stops the image button's own submit, so the postback goes
        /// through the registered doPostBackSearch, whose plain path posts with the event target
        /// SearchClicked that Event recognises.
        /// </summary>
        private string SearchClick = "javascript:doPostBackSearch('SearchClick'); return false;";
        /// <summary>
        /// Same pattern as SearchClick; the plain path posts back with the event target
        /// ResetClicked.
        /// </summary>
        private string ResetClick = "javascript:doPostBackReset('ResetClick'); return false;";
        /// <summary>
        /// None means either not yet determined or nothing matched, so Event re-inspects the
        /// request on every read while it is None.
        /// </summary>
        private EventEnum _event = EventEnum.None;

        public enum EventEnum { None, Search, Reset }

        /// <summary>
        /// Conditional panel holding the search and reset buttons; OnPreRender decides when it is
        /// refreshed.
        /// </summary>
        protected UpdatePanel upPanelItems = new UpdatePanel();
        /// <summary>
        /// CreateChildControls replaces this instance when the print button is shown, then sets its
        /// ID when the filter menu is shown.
        /// </summary>
        protected UpdatePanel upPanelFilterToolbar = new UpdatePanel();

        /// <summary>
        /// Saved Filter
        /// </summary>
        public FilterToolbarMenu ToolbarMenu = new FilterToolbarMenu();
        /// <summary>
        /// Has a default instance so OnPreRender can set its click script even when the print
        /// button is never added to the page.
        /// </summary>
        protected SPToolBarButton tbPrintButton = new SPToolBarButton();

        /// <summary>
        /// Specifies if the Filter menu will be displayed
        /// </summary>
        public bool DisplayFilterMenu { get; set; }
        public bool DisplayPrintButton { get; set; }
        public bool EnablePartialRendering { get; set; }
        /// <summary>
        /// Used as a modulus when laying out the details table and as the ColSpan of its last row;
        /// it must be positive, since zero makes the modulus throw once a second filter field
        /// exists.
        /// </summary>
        public int NumberOfColumns { get { return _numberOfColumns; } set { _numberOfColumns = value; } }
        private SPList _filterStorageList = null;
        public bool DisplayFilterDetailsOnDefault { get; set; }
        /// <summary>
        /// Together with DisplayFilterMenu this gates whether InitFilterStorage may create the
        /// storage list.
        /// </summary>
        public bool IsInEditMode = false;



        /// <summary>
        /// Baut das Filter-Webpart auf
        /// </summary>
        public FilterControl()
            : base()
        {
            // Index 0 is always this free-text field: CreateChildControls puts
            // FilterFields.First() in the toolbar and skips it in the details table, and the Query
            // setter routes the value of an OR block to the field with SearchAllFields.
            FilterFields.Add(new FilterTextField()
            {
                SearchAllFields = true,
                ExcludeFields = new string[] { "LookupoffeneAS" },
                SupportWildCardSearch = true
            });

        }

        /// <summary>
        /// Determines the list for the filter.
        /// </summary>
        public SPList List
        {
            get
            {
                // Returns the assigned list, which is null until the setter has run.
                return _list != null ? _list : null; // wenn null, dann könnte die Liste auch vom WebPart kommen
            }
            set
            {
                // Only fields present now receive the list; fields added later get it in
                // AddAdditionalFilterField.
                _list = value;
                //wird die Liste im filterwebpart geändert, muss die Liste auch in den einzelen Filterfeldern aktualisiert werden
                FilterFields.ForEach(ff => ff.List = _list);
            }
        }

        /// <summary>
        /// Determines the view for the filter.
        /// </summary>
        public SPView View
        {
            // Falls back to the list's default view, and to null when no list is set.
            get { return _view != null ? _view : List != null ? List.DefaultView : null; }
            set { _view = value; }
        }

        /// <summary>
        /// Determines the query for the filter.
        /// </summary>
        public SPQuery Query
        {
            get
            {

                // The first read builds the query through GetQuery, which depends on Event and the
                // current field values; after that the stored query is reused until the setter
                // replaces it.
                if (_query == null)
                    _query = GetQuery();

                string fields = "";
                // Every read rewrites ViewFields from the choice filter fields, e.g. fields Status
                // and Type give <FieldRef Name="Status" /><FieldRef Name="Type" />; without choice
                // fields the string is empty.
                ViewFields.ForEach(vf => fields += "<FieldRef Name=\"" + vf.InternalName + "\" />");
                _query.ViewFields = fields;
                // Lifts the row limit so the query is not capped at a page of items.
                _query.RowLimit = Int32.MaxValue;

                return _query;
            }
            set
            {
                // The setter stores the query and then reads its CAML back into the filter fields;
                // the value must not be null, because _query.Query is read next.
                _query = value;
                string[] fields = new string[0];
                string[] values = new string[0];
                string orvalue = "";
                // Clears every field first, so fields not mentioned in the new query end up empty
                // rather than keeping older values.
                FilterFields.ForEach(ff => ff.Value = "");
                if (!string.IsNullOrEmpty(_query.Query))
                {
                    string OrQuery = "";
                    string query = _query.Query;

                    // The OR block is treated as the free-text search across several fields and is
                    // handled apart from the per-field conditions.
                    if ((query.ToLower().Contains("<or>")) && (query.ToLower().Contains("</or>"))) //Anzeichen dafür, dass die Daten behandelt wurden
                    {
                        // Takes everything from the first <Or> up to, but not including, the last
                        // </Or>; that text is removed from query, so the final </Or> tag stays
                        // behind, which the FieldRef scan ignores.
                        OrQuery = query.Substring(query.ToLower().IndexOf("<or>"));
                        OrQuery = OrQuery.Substring(0, OrQuery.ToLower().LastIndexOf("</or>"));
                        query = query.Replace(OrQuery, "");
                    }
                    // Strips ordering, grouping and null checks case-insensitively, so their
                    // FieldRef elements are not read as filter values.
                    string filteredQuery = Regex.Replace(query, "<orderby>.*\\</orderby>", "", RegexOptions.IgnoreCase);
                    filteredQuery = Regex.Replace(filteredQuery, "<groupby>.*\\</groupby>", "", RegexOptions.IgnoreCase);
                    filteredQuery = Regex.Replace(filteredQuery, "<isnull>.*\\</isnull>", "", RegexOptions.IgnoreCase); //raussaugen, um diese nicht als Filter anzuwenden
                    filteredQuery = Regex.Replace(filteredQuery, "<isnotnull>.*\\</isnotnull>", "", RegexOptions.IgnoreCase); // raussaugen, um diese nicht als Filter anzuwenden

                    if (!string.IsNullOrEmpty(query))
                    {
                        // One match per field reference, with the value that follows it ("" if none), so both arrays stay aligned.
                        var fieldRefs = Regex.Matches(filteredQuery, "<FieldRef Name=\"(?<field>[^\\\"]*)\"[^>]*>(\\s*<Value[^>]*>(?<value>[^\\<]*))?").Cast<Match>().ToArray();
                        // E.g. <FieldRef Name="Status" /><Value Type="Text">Open</Value> gives
                        // fields ["Status"] and values ["Open"].
                        fields = fieldRefs.Select(ke => ke.Groups["field"].Value).ToArray();
                        // HtmlDecode turns encoded text such as &amp; back into the characters a
                        // user typed.
                        values = fieldRefs.Select(va => System.Net.WebUtility.HtmlDecode(va.Groups["value"].Value)).ToArray();
                    }
                    if (!string.IsNullOrEmpty(OrQuery))
                    {
                        // Only the text of the first Value element inside the OR block is kept;
                        // the (.>|>) part lets the type be followed by the closing quote and >, as
                        // in Type="Text">.
                        orvalue = Regex.Matches(OrQuery, "<Value Type=\"(?<type>[^\\\"]*)(.>|>)(?<value>[^\\<]*)").Cast<Match>().Select(va => System.Net.WebUtility.HtmlDecode(va.Groups["value"].Value)).FirstOrDefault();
                    }


                    int i = 0;
                    foreach (string s in fields)
                    {
                        // Picks the first field that owns a field with this internal name,
                        // skipping the free-text field; FieldRefs with no matching filter field
                        // are ignored, and a repeated name overwrites the earlier value.
                        FilterField f = FilterFields.FirstOrDefault(ff => !ff.SearchAllFields && ff.Fields.Any(fi => fi.InternalName == s));
                        if (f != null)
                            f.Value = values[i];
                        // Advanced for every FieldRef, matched or not, so values[i] stays aligned
                        // with fields.
                        i++;
                    }
                    if (!string.IsNullOrEmpty(orvalue))
                    {
                        // Only the first SearchAllFields field receives the OR value.
                        FilterField f = FilterFields.FirstOrDefault(ff => ff.SearchAllFields);
                        if (f != null)
                            f.Value = orvalue;
                    }

                }
            }
        }

        private string CacheName
        {
            get
            {
                // E.g. list root folder Tasks and user ID 12 give FilterWebpartCache_Tasks_12;
                // List must be set, since its root folder and web are read.
                return string.Concat(cacheName, "_", List.RootFolder.Name, "_", List.ParentWeb.CurrentUser.ID);
            }
        }

        /// <summary>
        /// Gets all list items.
        /// </summary>
        public IEnumerable<SPListItem> ListItems
        {
            get
            {
                // Reading Query here may build it through GetQuery, which creates the child
                // controls first.
                if (_listitems == null)
                {
                    // Wird kein Query angeben, so liegen alle Daten zur List vor.
                    // Diese würden in den Filterfeldern von Item zu Item jedesmal erneut aus der Listendatenbank abgefragt werden.
                    // Stattdessen werden sie zwischengespeichert und für die Filterung aus dem Cache benutzt.
                    if (string.IsNullOrEmpty(Query.Query))
                    {
                        // Caching only applies to the unfiltered case, because the key holds no
                        // query and would otherwise serve one filter's results to another.
                        if (CacheListItems)
                        {
                            // The lock is static, so concurrent requests fill a missing entry one
                            // at a time, and the cache is read again inside it so a request that
                            // waited reuses the entry just added.
                            lock (_lock)
                            {
                                _listitems = (IEnumerable<SPListItem>)Context.Cache[CacheName];
                                if (_listitems == null)
                                {
                                    SPListItemCollection items = List.GetItems(Query);
                                    _listitems = items.Cast<SPListItem>();

                                    int id = 0;
                                    _listitems.ToList().ForEach(li => id = li.ID);

                                    // Absolute expiry one hour from now with no sliding renewal,
                                    // so an entry is refreshed from the list at most hourly.
                                    Context.Cache.Add(CacheName, _listitems, null, DateTime.Now.AddHours(1), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                                }
                            }
                        }
                        else
                        {
                            // Without caching, every control instance queries the list itself.
                            _listitems = List.GetItems(Query).Cast<SPListItem>();
                        }
                    }
                    else
                        _listitems = List.GetItems(Query).Cast<SPListItem>();
                }
                return _listitems;
            }
        }
        /// <summary>
        /// Gets all fields of the view.
        /// </summary>
        public List<SPField> ViewFields
        {
            get
            {
                // Built on the first read only; filter fields added afterwards do not change the
                // list.
                if (viewfields == null)
                {
                    viewfields = new List<SPField>();
                    foreach (FilterField f in FilterFields)
                    {
                        // Only choice filter fields contribute, so Query requests only their
                        // columns as view fields.
                        if (f is FilterChoiceField)
                            viewfields.AddRange(f.Fields);
                    }
                }
                return viewfields;
            }
        }


        /// <summary>
        /// Builds the query from the filter fields.
        /// </summary>
        /// <returns>The <see cref="Microsoft.SharePoint.SPQuery"/> query.</returns>
        /// <exception cref="ArgumentException">Thrown if the list is null.</exception>
        private SPQuery GetQuery()
        {
            // Creates the child controls, including the filter fields' place in the control tree,
            // before their expressions are read.
            EnsureChildControls();

            // A reset ignores every field value and returns the plain view query.
            if (Event == EventEnum.Reset)
                return new SPQuery(View);

            // Checked after the reset case, so a reset returns before the list is checked.
            if (List == null)
                throw new ArgumentException("List cannot be null.", "List");

            List<Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression> expressions = new List<Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression>();
            foreach (FilterField f in FilterFields)
            {
                Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression expr = f.GetQuery();
                // Fields that return no expression, e.g. because they hold no value, add nothing
                // to the filter.
                if (expr != null)
                    expressions.Add(expr);
            }

            // With no active field the view's own query is used unchanged.
            if (expressions.Count == 0)
                return new SPQuery(View);

            if (expressions.Count == 1)
                return Zalvetra.at.SharePoint.Utils.QueryBuilder.Where(new SPQuery(View), expressions.First(), true);

            // Several expressions are combined with And, e.g. a keyword and a status filter must
            // both match.
            return Zalvetra.at.SharePoint.Utils.QueryBuilder.Where(new SPQuery(View), Zalvetra.at.SharePoint.Utils.QueryBuilder.And(expressions.ToArray()), true);
        }

        /// <summary>
        /// Determines the <see cref="FilterControl.EventEnum"/> of the event.
        /// </summary>
        public EventEnum Event
        {
            get
            {
                // Once Search or Reset has been found it sticks for this instance; the setter can
                // still override it.
                if (_event == EventEnum.None)
                {
                    if (Page.Request.Form["__EVENTTARGET"] != null)
                    {
                        // Matches either the event targets posted by the registered script
                        // functions or postback control IDs ending in the hidden button names.
                        if (Page.Request.Form["__EVENTTARGET"] == "SearchClicked" || Page.Request.Form["__EVENTTARGET"].EndsWith("lbHiddenPBButtonSearch"))
                            _event = EventEnum.Search;
                        else if (Page.Request.Form["__EVENTTARGET"] == "ResetClicked" || Page.Request.Form["__EVENTTARGET"].EndsWith("lbHiddenPBButtonReset"))
                            _event = EventEnum.Reset;
                        else if (!string.IsNullOrEmpty(Page.Request.Form["hfFilterWebpart"]))
                        {
                            // The hidden field holds a Base64 encoding of a UTF-16 string, and a
                            // value that differs from View.Query is taken as an active search; a
                            // value that is not valid Base64 makes FromBase64String throw.
                            string q = Encoding.Unicode.GetString(Convert.FromBase64String(Page.Request.Form["hfFilterWebpart"]));
                            if (q != View.Query)
                                _event = EventEnum.Search;
                        }
                    }
                }
                return _event;
            }
            set { _event = value; }
        }

        /// <summary>
        /// Add an additional <see cref="FilterField"/> to the Filter Control.
        /// </summary>
        /// <param name="field">The field to be added.</param>
        public void AddAdditionalFilterField(FilterField field)
        {
            // Fields added later do not get the list from the List setter, so it is assigned here;
            // it is null if no list has been set yet.
            field.List = List; // To make it work in the Page.
            FilterFields.Add(field);
        }

        /// <summary>
        /// Registers custom scripts
        /// </summary>
        /// <param name="e">The EventArgs of PageStartEvent</param>
        protected override void OnLoad(EventArgs e)
        {
            // Runs before base.OnLoad so the storage list exists before the filter menu looks for
            // it.
            InitFilterStorage();
            base.OnLoad(e);
            // Outside the print view the client functions are registered; in the print view the
            // control is disabled instead.
            if (string.IsNullOrEmpty(Page.Request.QueryString["printview"]))
            {
                
                // Registered once per page by type and key; with partial rendering the
                // asynchronous functions are used when defined, else a full __doPostBack with the
                // targets Event recognises; ShowHideFilterDetails expects a jQuery-compatible $
                // and writes hfExpandDetails, which CreateChildControls reads to keep the details
                // open after a postback.
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "DoPostBackSearch", @"<script type='text/javascript'>
                                function doPostBackSearch(senderID)
                                {
                                    if(typeof(senderID) == 'undefined') senderID = '';
                                    " + (EnablePartialRendering ?
                        @" if(typeof(doAsynchPostBackSearch) == 'function') doAsynchPostBackSearch(senderID);
                                    else " : "") + @"__doPostBack('SearchClicked');
                                }
                                function doPostBackReset(senderID)
                                {
                                    if(typeof(senderID) == 'undefined') senderID = '';
                                    " + (EnablePartialRendering ?
                        @" if(typeof(doAsynchPostBackReset) == 'function') doAsynchPostBackReset(senderID);
                                    else " : "") + @"__doPostBack('ResetClicked');
                                }
                                function SearchFocus(sender) {
                                    if (sender.value == sender.attributes['defaultValue'].value) {
                                        sender.value = '';
                                    }
                                }
                                function SearchBlur(sender) {
                                    if (sender.value == '') {
                                        sender.value = sender.attributes['defaultValue'].value;
                                    }
                                }   
                                function ShowHideFilterDetails(sender) {
                                    sender = $(sender);
                                    var tbl = sender.parents('table:first');
                                    if(tbl.length > 0)
                                    {
                                        var details = tbl.next();
                                        var hf = document.getElementById('hfExpandDetails');
                                        if(details.css('display') == 'none'){ 
                                            details.css('display', 'block');
                                            sender.addClass('arrowUp');
                                            if(typeof(hf) != 'undefined' && hf != null) hf.value='true';
                                        }
                                        else {
                                            details.css('display', 'none');
                                            sender.removeClass('arrowUp');
                                            if(typeof(hf) != 'undefined' && hf != null) hf.value='';
                                        }
                                    } 
                                    return false;   
                                }   
                                </script>");
            }
            else
            {
                Enabled = false;
            }
        }
        private string FilterStorageListName
        {
            // E.g. list Tasks shown on a page whose last URL segment is Overview.aspx gives Tasks
            // - Overview.aspx - Filter, so each list and page pair has its own saved filters.
            get { return (List.Title + " - " + Page.Request.Url.Segments[Page.Request.Url.Segments.Count()-1] + " - Filter"); }
        }
        private SPList FilterStorageList
        {
            get
            {
                // The lookup by title is retried on every read while nothing is found; a failed
                // lookup leaves null, which callers treat as the list not existing.
                try {
                    if (_filterStorageList == null)
                        _filterStorageList = SPContext.Current.Web.Lists[FilterStorageListName];
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                return _filterStorageList;
            }
            set
            {
                _filterStorageList = value;
            }
        }

        /// <summary>
        /// Initialization of filter storage
        /// </summary>
        private void InitFilterStorage()
        {
            // The storage list is only created when the filter menu is on and the page is in edit
            // mode.
            if (DisplayFilterMenu && IsInEditMode) //CR 1001200.Filter-WebPart für Filtervalidierung IsInEditMode hinzugefügt
            {
                if (FilterStorageList == null)
                {
                    try
                    {
                        // After the list is added, FilterStorageList finds it by the same title on
                        // its next read.
                        Guid FilterGuid = SPContext.Current.Web.Lists.Add(FilterStorageListName, "Stores predefined filters.", SPListTemplateType.GenericList);
                        FilterStorageList.Update();
                        FilterStorageList.OnQuickLaunch = false; // CR 107014 Solution erstellen, die die Liste Filter (Schnellstart)Bearbeiten" nicht im Seitenmenü anzeigt
                      
                        // Fields.Add returns the new field's internal name, which is then used to
                        // fetch the field and hide it from the edit form.
                        String userFieldGuid = FilterStorageList.Fields.Add("User", SPFieldType.User, false);
                        SPField userField = FilterStorageList.Fields.GetFieldByInternalName(userFieldGuid);
                        userField.ShowInEditForm = false;
                        userField.Update();
                        // A note field is used so a full CAML query string fits.
                        FilterStorageList.Fields.Add("Query", SPFieldType.Note, false);
                        FilterStorageList.Update();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates the <see cref="FilterControl"/> custom control.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Builds one toolbar row (first field and buttons, optional print cell, optional menu
            // cell, details link), then a separate details table for the other fields.
            base.CreateChildControls();

            HtmlTable tbl = new HtmlTable()
            {
                Width = "100%",
                CellPadding = 2,
                CellSpacing = 0,
            };
            tbl.Attributes.Add("class", "ms-toolbar");

            Controls.Add(tbl);

            HtmlTableRow tr = new HtmlTableRow();
            tbl.Rows.Add(tr);

            HtmlTableCell td1 = new HtmlTableCell() { NoWrap = true, Width = "90%" };
            td1.Attributes.Add("class", "ms-toolbar");
            tr.Cells.Add(td1);

            Panel pnl = new Panel();
            pnl.DefaultButton = "SearchButton";
            // Enter in the toolbar triggers a search with the first field's ControlID as sender,
            // which OnPreRender compares against the event argument.
            pnl.Attributes.Add("onkeypress", "if(event.keyCode == 13) doPostBackSearch('" + FilterFields.First().ControlID + "');");

            td1.Controls.Add(pnl);

            // First() throws on an empty list, so FilterFields must keep the field added in the
            // constructor.
            pnl.Controls.Add(FilterFields.First());

            HtmlGenericControl span1 = new HtmlGenericControl();
            span1.Style.Add("float", "left");

            pnl.Controls.Add(span1);

            upPanelItems.ID = "UpdatePanelButtons";
            // Conditional mode means the panel only refreshes on asynchronous postbacks when
            // OnPreRender calls Update.
            upPanelItems.UpdateMode = UpdatePanelUpdateMode.Conditional;

            span1.Controls.Add(upPanelItems);

            ImageButton ibtnSearch = new ImageButton()
            {
                ID = "SearchButton",
                AlternateText = "Liste durchsuchen",
                ImageAlign = ImageAlign.AbsMiddle,
                ImageUrl = "/_layouts/images/gosearch.gif",
                OnClientClick = SearchClick
            };

            upPanelItems.ContentTemplateContainer.Controls.Add(ibtnSearch);

            ibtnSearch.Style.Add(HtmlTextWriterStyle.Margin, "5px");

            ImageButton ibtnReset = new ImageButton()
            {
                AlternateText = "Filter zurücksetzen",
                ImageAlign = ImageAlign.AbsMiddle,
                ImageUrl = Event == EventEnum.Search ? "/_layouts/images/filteroff.gif" : "/_layouts/images/filteroffdisabled.gif",
                Enabled = Event == EventEnum.Search,
                OnClientClick = ResetClick
            };
            ibtnReset.Style.Add(HtmlTextWriterStyle.Margin, "5px");

            upPanelItems.ContentTemplateContainer.Controls.Add(ibtnReset);

            // The print button is left out of the print view itself and when DisplayPrintButton is
            // off.
            if (Page.Request.QueryString["printview"] != "1" && DisplayPrintButton)
            {
                // Print Button
                HtmlTableCell tdActions = new HtmlTableCell() { NoWrap = true, Width = "5%" };
                tdActions.Attributes.Add("class", "ms-toolbar");
                tr.Cells.Add(tdActions);
                tbPrintButton = new Microsoft.SharePoint.WebControls.SPToolBarButton()
                {
                    Text = "Printview",
                    ToolTip = "Opens the printview in a new window.",
                    ImageUrl = "/_layouts/images/zalvetra.at.FilterWebpart/printer.png"
                };
                // Replaces the panel created with the field; when the filter menu is shown its ID
                // is reset further below.
                upPanelFilterToolbar = new UpdatePanel() { UpdateMode = UpdatePanelUpdateMode.Conditional, ID = "upPanelPrintButton" };
                upPanelPrintButton = new UpdatePanel() { UpdateMode = UpdatePanelUpdateMode.Conditional, ID = "upPanelDruckButton" };
                upPanelPrintButton.ContentTemplateContainer.Controls.Add(tbPrintButton);
                tdActions.Controls.Add(upPanelPrintButton);

                td1 = new HtmlTableCell() { Width = "4px" };
                td1.Attributes.Add("class", "ms-separator");
                tr.Cells.Add(td1);

                HtmlImage sep = new HtmlImage() { Src = "/_layouts/images/blank.gif" };
                td1.Controls.Add(sep);
            }

            if (DisplayFilterMenu)
            {
                HtmlTableCell tdFilterActions = new HtmlTableCell() { NoWrap = true, Width = "5%" };
                // Without an existing storage list no menu cell is rendered.
                if (FilterStorageList != null)
                {
                    tdFilterActions.Attributes.Add("class", "ms-toolbar");
                    tr.Cells.Add(tdFilterActions);
                    upPanelFilterToolbar.ID = "UpdatePanelFilterToolbar";
                    upPanelFilterToolbar.UpdateMode = UpdatePanelUpdateMode.Conditional;
                    tdFilterActions.Controls.Add(upPanelFilterToolbar);
                    td1 = new HtmlTableCell() { Width = "4px" };
                    td1.Attributes.Add("class", "ms-separator");
                    tr.Cells.Add(td1);

                    HtmlImage sep = new HtmlImage() { Src = "/_layouts/images/blank.gif" };
                    td1.Controls.Add(sep);
                }
            }

            // Link Expand Details
            td1 = new HtmlTableCell() { NoWrap = true, Align = "right", Width = "5%" };
            tr.Cells.Add(td1);

            HtmlAnchor expLinkFilters = new HtmlAnchor() { InnerText = "Filterdetails", HRef = "#" };
            // The same three conditions decide below whether the details table is hidden, so the
            // arrow class matches the table's visibility.
            expLinkFilters.Attributes.Add("class", "sit-filtershowhide" + (DisplayFilterDetailsOnDefault || !string.IsNullOrEmpty(Page.Request.Form["hfExpandDetails"]) || Page.Request.QueryString["ShowDetails"] == "1" ? " arrowUp" : ""));
            td1.Controls.Add(expLinkFilters);
            expLinkFilters.Attributes.Add("onclick", "return ShowHideFilterDetails(this); return false;");

            HtmlTable layout = new HtmlTable();
            //Wird standardmäßig nicht angezeigt, außer wenn über den DisplayFilterDetailsOnDefault Parameter anders festgelegt.
            if (!DisplayFilterDetailsOnDefault && Page.Request.QueryString["ShowDetails"] != "1" && string.IsNullOrEmpty(Page.Request.Form["hfExpandDetails"]))
                layout.Style.Add("display", "none");
            layout.Width = "100%";
            Controls.Add(layout);

            HtmlTableRow layouttr = new HtmlTableRow();

            int i = 0;
            bool addLastRow = false;

            // Index 0 is skipped because that field sits in the toolbar; with NumberOfColumns 3
            // and six fields, fields 1 to 3 fill one row closed at i 3, and fields 4 and 5 go into
            // a partial row added after the loop.
            foreach (FilterField f in FilterFields)
            {
                if (i != 0)
                {
                    addLastRow = true;
                    AddCell(f, layouttr);
                    if (i % NumberOfColumns == 0)
                    {
                        layout.Rows.Add(layouttr);
                        addLastRow = false;
                        layouttr = new HtmlTableRow();
                    }
                }
                i++;
            }
            // Adds the last row only when it holds fields not yet added.
            if (addLastRow)
                layout.Rows.Add(layouttr);

            layouttr = new HtmlTableRow();
            layout.Rows.Add(layouttr);

            // Spans all columns so the reset link sits right-aligned beneath the whole grid.
            td1 = new HtmlTableCell() { ColSpan = NumberOfColumns, Align = "right" };
            layouttr.Cells.Add(td1);

            // Add Resset Button
            if (string.IsNullOrEmpty(Page.Request.QueryString["printview"]))
                td1.Controls.Add(new LinkButton()
                {
                    OnClientClick = ResetClick,
                    Text = "Display all items"
                });

            if (DisplayFilterMenu && FilterStorageList != null)
            {
                // The menu receives the storage list it reads and writes saved filters with.
                ToolbarMenu.FilterStorage = FilterStorageList;
                upPanelFilterToolbar.ContentTemplateContainer.Controls.Add(ToolbarMenu);
            }


            if (!string.IsNullOrEmpty(Page.Request.QueryString["Query"]))
            {
                string query = Page.Request.QueryString["Query"];
                // A {keyword} placeholder, as produced for the print view in OnPreRender, is
                // rebuilt from the keyword parameter through the first text field's own
                // expression.
                if (query.Contains("{keyword}"))
                {
                    string keyword = Page.Request.QueryString["keyword"];
                    var field = FilterFields.FirstOrDefault(f => f is FilterTextField);
                    if (field != null)
                    {
                        query = query.Replace("{keyword}", field.GetQuery(keyword).ToString());
                    }
                }
                // The setter fills the field values from this query and stores it, so the page
                // shows and uses the filter carried in the URL.
                Query = new SPQuery() { Query = query };
            }
        }

        /// <summary>
        /// This happens before anything gets rendered, setting up stuff the controls will need in their Render.
        /// </summary>
        /// <param name="e">A standard EventArgs object.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (EnablePartialRendering)
            {
                // On asynchronous postbacks each field's panel is refreshed except the one whose
                // ControlID came as the event argument.
                if (Page.IsPostBack)
                {
                    String arg = Convert.ToString(Page.Request["__EVENTARGUMENT"]);

                    FilterFields.ForEach(delegate(FilterField ff)
                    {
                        if (arg != ff.ControlID) //CR 1001197 Filter-WebPart: Verbesserung des Zuspupfens : Modul count
                            ff.FilterUpdatePanel.Update();
                    });

                    // Searches from the first field or the buttons also refresh the button panel
                    // and, when present, the print button panel.
                    if (arg == FilterFields.First().ControlID || arg == "SearchClick" || arg == "ResetClick")
                    {
                        upPanelItems.Update();
                        if (upPanelPrintButton != null)
                            upPanelPrintButton.Update();
                    }

                    // Saved-filter actions, recognised by their argument prefixes, refresh both
                    // the filter menu and the button panel.
                    if (arg.StartsWith("doUseFilter") || arg.StartsWith("doSaveAs"))
                    {
                        upPanelFilterToolbar.Update();
                        upPanelItems.Update();
                    }
                }
            }

            // Reading Query may build it here if nothing has read it yet.
            string queryString = (Query != null && !string.IsNullOrEmpty(Query.Query)) ? Query.Query : "";
            if (queryString.ToLower().Contains("<or>"))
            {
                int startpos = queryString.ToLower().IndexOf("<or>");
                // Adding 5, the length of </or>, puts endpos just after the last closing tag.
                int endpos = queryString.ToLower().LastIndexOf("</or>") + 5;
                // E.g. <Where><And><Or>…abc…</Or><Eq>…</Eq></And></Where> becomes
                // <Where><And>{keyword}<Eq>…</Eq></And></Where>, with abc sent separately as
                // keyword.
                queryString = queryString.Substring(0, startpos) + "{keyword}" + queryString.Substring(endpos);
                string substr = Query.Query.Substring(startpos, endpos - startpos);

                string keyword = Regex.Matches(substr, "<Value Type=\"(?<type>[^\\\"]*)(.>|>)(?<value>[^\\<]*)").Cast<Match>().Select(va => System.Net.WebUtility.HtmlDecode(va.Groups["value"].Value)).FirstOrDefault();

                queryString = HttpUtility.UrlEncode(queryString) + "&keyword=" + HttpUtility.UrlEncode(keyword);
            }
            else
                queryString = HttpUtility.UrlEncode(queryString);

            // Set even when the button was not added, since tbPrintButton always has an instance.
            tbPrintButton.OnClientClick = "openPrintView(this); return false;";
            // Registered through ScriptManager so the function is also sent on asynchronous
            // postbacks; the URL adds printview=1, ShowDetails from the details table's visibility
            // and the encoded query, each literal encoded for a script string.
            ScriptManager.RegisterClientScriptBlock(Page, this.GetType(), "OpenPrintView", @"function openPrintView(sender)
{
    sender = $(sender);
    var tbl = sender.parents('table.ms-toolbar:first');
    var openDetails = '0';
    if(tbl.length > 0)
    {
        var details = tbl.next();
        if(details.css('display') != 'none') openDetails = '1';
    }
    window.open('" + SPHttpUtility.EcmaScriptStringLiteralEncode(Page.Request.RawUrl) + (Page.Request.RawUrl.Contains("?") ? "&" : "?") + "printview=1&ShowDetails=' + openDetails + '" + (queryString != "" ? "&Query=" + SPHttpUtility.EcmaScriptStringLiteralEncode(queryString) : "") + "'); return false;\r\n}", true);
        }

        /// <summary>
        /// Adds a cell to the filter webpart
        /// </summary>
        /// <param name="fc">The field to be added.</param>
        /// <param name="tr">The row, where the cell is added.</param>
        private void AddCell(FilterField fc, HtmlTableRow tr)
        {
            // Each filter field gets its own form-label cell in the given row.
            HtmlTableCell c = new HtmlTableCell();
            c.Attributes.Add("class", "ms-formlabel");
            c.Controls.Add(fc);
            tr.Cells.Add(c);
        }
        /// <summary>
        /// Static, so one lock is shared by every instance and request in the application domain.
        /// </summary>
        private static object _lock = new object();
    }
}
