/*
 * Replaces the export entry in the hosting web part's list menu with a postback, and when that
 * postback arrives, exports the web part's items to Excel. OnPreRender rewires the menu button
 * with a jQuery script keyed on the web part's StorageKey. On the postback it takes the web part's
 * query, applies any sort given in the URL and lifts the row limit. Without an iqyExport
 * query-string key, it copies the view's fields into a DataTable and hands it to Export, which
 * sends an HTML grid as an .xls download. With that key, it stores the query in a hidden per-user
 * view and runs the built-in query.iqy export against that view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zalvetra.at.FilterWebpart;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Utils;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using System.Web.UI;
using zalvetra.at.FilterWebpart.FilterFields;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;
using System.Data;

namespace zalvetra.at.FilterWebpart
{
    public class ExportToExcel : System.Web.UI.UserControl
    {
        /// <summary>
        /// Postback event target sent by the rewired menu entry; it is also the prefix of the
        /// per-user view title.
        /// </summary>
        private const string ACTION = "ExportToExcel";

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // When no containing Webpart is found, the menu script is not registered.
            Webpart wp = this.FindParent<Webpart>();
            if (wp != null)
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "ChangeExportAction", 
                @"$(document).ready(function(){
        var button = $(""div[WebPartID='" + wp.StorageKey + @"'] menu > [onMenuClick^='javascript:EnsureSSImporter();javaScript:ExportList']"");
        button.attr(""onMenuClick"", ""__doPostBack('ExportToExcel');"");
});"
                , true);

            if (Page.Request.Form["__EventTarget"] == ACTION)
            {
                //Do Querystring tweaks (we need them tweaked, not run)
                Match ordering = Regex.Match(Page.Request.RawUrl, @"[\?|\&]SortField=(?<field>[^\?=\&\#]*)[\?|\&]SortDir=(?<direction>[^\?=\&\#]*)");
                SPQuery query = wp.Query;
                
                // The pattern needs SortField directly followed by SortDir, e.g.
                // ?SortField=Title&SortDir=Desc gives field Title and a descending sort; any
                // direction other than Desc sorts ascending.
                if (ordering.Groups["field"].Success)
                {
                    // Strips the existing OrderBy element from the CAML so that the sort from the
                    // URL takes its place instead of being added to it.
                    query.Query =  Regex.Replace(query.Query, @"<OrderBy>.*\</OrderBy>", "");

                    query = QueryBuilder.OrderBy(query, QueryBuilder.By(ordering.Groups["field"].Value, ordering.Groups["direction"].Value != "Desc"));
                }
                // Lifts the paging limit so the export holds every matching item, not just one
                // page.
                query.RowLimit = int.MaxValue;

                // Only the presence of the iqyExport key matters; its value is not read.
                if(!Page.Request.QueryString.AllKeys.Contains("iqyExport"))
                {   //do the old export 

                    DataTable items = new DataTable();

                    //transform the view-data in a datatable

                    Dictionary<string, string> fields = wp.View.ViewFields.Cast<string>().ToDictionary(f => f, f => wp.List.Fields.GetFieldByInternalName(f).Title);

                    // Column captions are field titles; a field whose title is already a column
                    // gets "Title(InternalName)", e.g. a second "Status" from field Status0
                    // becomes "Status(Status0)".
                    fields.ToList().ForEach(f => items.Columns.Add(new DataColumn(items.Columns.Contains(f.Value) ? f.Value + "(" + f.Key + ")" : f.Value)));
                    // wp.Query is the same SPQuery object as query, so the URL sort and the row
                    // limit set above apply to this branch too.
                    foreach (SPListItem i in wp.List.GetItems(wp.Query))
                    {
                        // Cell values follow the same dictionary order the columns were added in,
                        // and hold each field's display text.
                        items.Rows.Add(
                            fields.Select(f=> wp.List.Fields.GetFieldByInternalName(f.Key).GetFieldValueAsText(i[f.Key])).ToArray()
                            );
                    }

                    Export(items);
                }
                else
                {   //do the iqy-export

                    //get the view

                    SPView view = wp.List.Views.Cast<SPView>().FirstOrDefault(v => v.Title == ACTION + SPContext.Current.Web.CurrentUser.ID);
                    // One hidden view per user, titled ExportToExcel plus the user's ID, is
                    // created once and then reused on later exports.
                    if (view == null)
                    {
                        view = wp.List.Views.Add(ACTION + SPContext.Current.Web.CurrentUser.ID, new System.Collections.Specialized.StringCollection(), "", int.MaxValue, false, false, SPViewCollection.SPViewType.Html, true);
                        view.Hidden = true;
                    }

                    // Replaces the view's fields with those of the web part's view, so the
                    // exported columns match what the web part shows.
                    view.ViewFields.DeleteAll();
                    wp.View.ViewFields.Cast<string>().ToList().ForEach(f => view.ViewFields.Add(f));

                    // The view takes over the sorted query, so the iqy export returns the same
                    // items in the same order.
                    view.Query = query.Query;

                    // Saves the view before the script below runs; the export request reads the
                    // view from the server.
                    view.Update();


                    //Press the button for export
                    ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "ExecuteExportAction", @"$(document).ready(function(){
                    " + String.Format(@"EnsureSSImporter(); ExportList('{3}?CS=65001&Using=_layouts/query.iqy&List={0}&View={1}&RootFolder={2}&CacheControl=1');", HttpUtility.UrlEncode(view.ParentList.ID.ToString("B").ToUpper()), HttpUtility.UrlEncode(view.ID.ToString("B").ToUpper()), SPHttpUtility.EcmaScriptStringLiteralEncode(HttpUtility.UrlEncode(Page.Request.QueryString.AllKeys.Contains("RootFolder") ? Page.Request.QueryString["RootFolder"] : view.ParentList.RootFolder.ServerRelativeUrl)), SPUrlUtility.CombineUrl(SPContext.Current.Web.ServerRelativeUrl, "/_vti_bin/owssvr.dll"))
                    + @"
});", true);

                }

            }
        }

        /// <summary>
        /// Renders the table through a DataGrid to HTML and sends it as an Excel attachment;
        /// Response.End stops the page, so only the grid is sent.
        /// </summary>
        private void Export(DataTable items)
        {
            DataGrid dg = new DataGrid();
            dg.DataSource = items;
            dg.DataBind();

            // Discards page output already buffered, so the download holds nothing but the grid.
            Page.Response.Clear();
            Page.Response.ContentType = "application/vnd.ms-excel";
            Page.Response.ContentEncoding = System.Text.Encoding.Default;
            // The HH format gives a 24-hour clock, so a morning export and an evening export get
            // different file names.
            Page.Response.AddHeader("Content-Disposition", "attachment;filename=" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls");
            StringWriter stringWrite = new StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            dg.RenderControl(htmlWrite);
            Page.Response.Write(System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetBytes(stringWrite.ToString())));
            Page.Response.End();
        }
    }
}
