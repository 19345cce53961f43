/*
 * Builds a "Predefined filters:" toolbar dropdown that lists saved filter queries from a
 * SharePoint list, applies a chosen one to the enclosing FilterControl, and saves that control's
 * current query as a new entry. Menu entries post back with an event argument that starts with
 * "doUseFilter" or "doSaveAs". OnInit handles applying a filter and CreateChildControls handles
 * saving one. The filters shown are those whose User field is the current user or is empty, and
 * they are cached per instance in _predefinedFilters. FilterStorage must be set by the caller,
 * because while it is null the filter entries and the manage link are left out.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using zalvetra.at.sp.Security;
using Zalvetra.at.SharePoint.Utils;
using zalvetra.at.sp.Controls;

namespace zalvetra.at.FilterWebpart
{
    public class FilterToolbarMenu : ToolBarMenuButton
    {
        public SPList FilterStorage = null;
        private SPListItemCollection _predefinedFilters = null;
        private const string MenuText = "Predefined filters:";
        protected JAlerts alerts = new JAlerts();
        private bool privateFilter = false;

        private SPListItemCollection PredefinedFilters
        {
            get
            {
                if (FilterStorage == null)
                    return null;

                if (_predefinedFilters == null)
                {
                    // Matches filters owned by the current user plus shared ones with no User,
                    // testing emptiness both as a plain null and as a lookup null. Sorting by User
                    // keeps each owner's filters together, which AddMenuItems relies on to place
                    // its separators.
                    SPQuery query = new SPQuery().Where(QueryBuilder.Or(QueryBuilder.EqLookup("User", SPContext.Current.Web.CurrentUser.ID), QueryBuilder.IsNull("User"), QueryBuilder.IsNullLookup("User")));
                    query = query.OrderBy("User", "Title");
                    
                    _predefinedFilters = FilterStorage.GetItems(query);
                }
                   
                
                return _predefinedFilters;
            }
        }

        private bool FilterUsed
        {
            get
            {
                // Text differs from MenuText only after OnInit or a save has put a filter name
                // into it.
                return Text != MenuText;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Text is reset on every request, so the caption shows a filter name only on the
            // postback that applies or saves that filter.
            Text = MenuText;
            
            if (this.Page.Request["__EVENTTARGET"] != null)
            {
                FilterControl filtercontrol = this.FindParent<FilterControl>();

                if (filtercontrol != null)
                {
                    string arg = Convert.ToString(this.Page.Request["__EVENTARGUMENT"]);

                    if (arg.StartsWith("doUseFilter"))
                    {
                        // The item ID follows the 11-character prefix, so "doUseFilter42" gives
                        // 42.
                        int filterid = Convert.ToInt32(arg.Substring(11));
                        SPListItem filteritem = PredefinedFilters.Cast<SPListItem>().FirstOrDefault(i => i.ID == filterid);
                        // A filter deleted meanwhile (or not visible to the user) is not applied.
                        if (filteritem != null)
                        {
                            this.Text = SPHttpUtility.HtmlEncode(filteritem.Title);
                            filtercontrol.Query = new SPQuery() { Query = Convert.ToString(filteritem["Query"]) };
                            // A filter with a value in User counts as private, while shared
                            // filters have User empty.
                            privateFilter = !string.IsNullOrEmpty(Convert.ToString(filteritem["User"]));
                        }
                    }
                }
            }
        }

        protected override void CreateChildControls()
        {
            if (this.Page.Request["__EVENTTARGET"] != null)
            {
                FilterControl filtercontrol = this.FindParent<FilterControl>();

                if (filtercontrol != null)
                {
                    string arg = Convert.ToString(this.Page.Request["__EVENTARGUMENT"]);

                    if (arg.StartsWith("doSaveAs"))
                    {
                        ElevatedPrivilegesDelegate elevatedPrivileges = (pWeb, nullItem) =>
                        {
                            // The list is reopened by ID through pWeb, so the write goes through
                            // the web handed to the delegate and not through the caller's.
                            SPListItem item = pWeb.Lists[FilterStorage.ID].Items.Add();
                            // The name follows the 8-character "doSaveAs" prefix, so
                            // "doSaveAsWeekly" stores "Weekly". The caption gets the HTML-encoded
                            // form, while the list item keeps the raw name.
                            Text = SPHttpUtility.HtmlEncode(arg.Substring(8));
                            item[SPBuiltInFieldId.Title] = arg.Substring(8);
                            item["User"] = SPContext.Current.Web.CurrentUser;
                            item["Query"] = filtercontrol.Query.Query;
                            item.Web.AllowUnsafeUpdates = true;
                            // The item is saved first so that it exists before its permissions
                            // change. Inheritance is then broken without copying any assignments,
                            // and the current user alone is granted Contributor on the item.
                            item.Update();
                            item.BreakRoleInheritance(false);
                            SPRoleAssignment ra = new SPRoleAssignment(SPContext.Current.Web.CurrentUser);
                            ra.RoleDefinitionBindings.Add(pWeb.RoleDefinitions.GetByType(SPRoleType.Contributor));
                            item.Web.AllowUnsafeUpdates = true;
                    
                            item.RoleAssignments.Add(ra);
                        };

                        Permissions.RunWithElevatedPrivileges(this.Web, elevatedPrivileges);

                        // Clearing the cache makes the next read of PredefinedFilters query the
                        // list again, so menu items built afterwards include the new filter.
                        _predefinedFilters = null;

                    }
                }
            }

            base.CreateChildControls();
        }

        protected override void AddMenuItems()
        {
            if (FilterStorage != null && PredefinedFilters != null && PredefinedFilters.Count > 0)
            {
                // Seeding tempUser with the first item's User avoids a separator before the first
                // entry. After that, a separator marks each change of owner, so User values X, X,
                // Y put one separator before the third item.
                String tempUser =Convert.ToString(PredefinedFilters[0]["User"]);
                int i = 0;
                foreach (SPListItem item in PredefinedFilters)
                {   
                    i++;
                    if (Convert.ToString(item["User"])!= tempUser)
                    {
                        base.AddMenuItemSeparator();
                    }
                    tempUser = Convert.ToString(item["User"]);
                    string encodedTitle = SPHttpUtility.HtmlEncode(item.Title);
                    // Filters with a stored query post back through the search handler, and empty
                    // ones through the reset handler. Both send "doUseFilter" plus the item ID
                    // that OnInit parses.
                    AddMenuItem("doUseFilter" + item.ID.ToString(), encodedTitle, "/_layouts/images/searchqry.gif", "Apply " + encodedTitle, "",
                        (!string.IsNullOrEmpty(Convert.ToString(item["Query"])) ? "doAsynchPostBackSearch" : "doAsynchPostBackReset")
                        + "('doUseFilter" + item.ID.ToString() + "');");
                    // A separator after the last filter divides the filter list from the save and
                    // manage entries.
                    if (i == PredefinedFilters.Count)
                    {
                        base.AddMenuItemSeparator();
                    } 
                }

            }
            // Register Scripts
            JAlerts.RegisterScripts(Page);

            // The prompt's callback posts "doSaveAs" plus the typed name, which
            // CreateChildControls turns into a new item. A cancelled prompt yields null and posts
            // nothing.
            AddMenuItem("doSaveAs", "Save filter as", "/_layouts/images/saveitem.gif", "Save this filter settings.",
               "", JAlerts.OpenPopUpScript(JAlerts.PopUpType.Prompt, "Define a name for the current filter:"
                   , "Save filter settings", "function(name){ if(name != null) { doAsynchPostBackSearch('doSaveAs'+name); } }"
                   , "Filter1", " Save ", " Cancel "));
            
            // Links to the storage list's default view, where saved filters can be edited or
            // deleted.
            if (FilterStorage != null)
                AddMenuItem("doManageFilters", "Manage filters", "/_layouts/images/COPYROLE.gif", "Manage my filters",
                    FilterStorage.DefaultViewUrl, "");

            base.AddMenuItems();
        }
    }
}
