using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;

namespace zalvetra.at.sp.Security
{
    public static class Permissions
    {
        #region RunWithElevatedPrivileges

        /// <summary>
        /// Reopens the item's site and web under the elevated account, so the callback gets objects
        /// carrying raised rights instead of the caller's context.
        /// </summary>
        public static void RunWithElevatedPrivileges(SPListItem item, ElevatedPrivilegesDelegate callback)
        {
            RunWithElevatedPrivileges(item.Web.Site.ID, item.Web.ID, item, callback);
        }

        public static void RunWithElevatedPrivileges(SPWeb web, ElevatedPrivilegesDelegate callback)
        {
            RunWithElevatedPrivileges(web.Site.ID, web.ID, null, callback);
        }

        public static void RunWithElevatedPrivileges(Guid siteId, Guid webId, SPListItem item, ElevatedPrivilegesDelegate callback)
        {
            // The site and web are created inside the elevated block because objects opened
            // earlier keep the caller's identity. The using blocks dispose them when the callback
            // returns.
            SPSecurity.RunWithElevatedPrivileges(delegate {
                // open web from real web id who could be possible different from current real web
                using (SPSite workingSite = new SPSite(siteId))
                using (SPWeb workingWeb = workingSite.OpenWeb(webId)) {
                    // lookup for list item in current working web
                    SPListItem workingItem = null;
                    // NOTE: be sure to skip lookup of SPList item if the Current List Item
                    // is in checked out state; in this case we should notforce to reset the version
                    // otherwise we might get a "Draft version of document is modified by another process" ex or blocks new item save
                    if (item != null && item.ID != default(int) && ! item.IsCheckedOut()) {
                        // Unsaved items (ID 0) and checked-out items pass a null item to the
                        // callback, so callbacks must handle null.
                        workingItem = workingWeb.GetListItem(SPUrlUtility.CombineUrl(workingWeb.Url, item.Url));
                    }
                    // invoke callback with workingweb and worKingItem
                    callback(workingWeb, workingItem);
                }
            });
        }

        #endregion
    }

}
