/*
 * Builds a tabbed form on BaseForm that keeps the selected tab across requests and flags tabs
 * holding invalid input. OnInit runs first and may redirect away before any controls exist.
 * CreateChildControls registers the client scripts and styles and lets the base build its
 * controls. It then picks the active tab from the SelectedTab query value or, on postbacks, from a
 * cookie that the client handler writes each time the tab changes. OnInvalidSave uses GetTabPanel
 * to find the tab of each failed validator and colour its header.
 */
using System;
using System.Web.UI;
using zalvetra.at.Controls;
using AjaxControlToolkit;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.JSGrid;

namespace zalvetra.at.sp.Controls.Forms
{


    public class TabBaseForm : BaseForm
    {
        /// <summary>
        /// The client handler registered in CreateChildControls writes the active tab index under
        /// this name, and the server code reads it back from here on postback.
        /// </summary>
        public const string ACTIVE_TAB_INDEX_COOKIENAME = "ActiveTabIndex";
        public const string SELECTED_TAB_QUERYSTRING = "SelectedTab";

        protected TabContainer TabContainer = new TabContainer();
        protected TabPanel MetadataPanel = new TabPanel();

        protected override void OnInit(EventArgs e)
        {
            // A RootFolder of "*" is dropped by redirecting to the same path with the other query
            // values kept. For example, ?RootFolder=*&ID=5 becomes ?ID=5, and with no other values
            // the question mark is left off. The true argument ends the current response.
            if (Request.QueryString.AllKeys.Contains("RootFolder") && Request.QueryString["RootFolder"] == "*")
            {
                var query = System.Web.HttpUtility.ParseQueryString(Request.Url.Query);
                query.Remove("RootFolder");
                Response.Redirect(Request.Url.GetLeftPart(UriPartial.Path) + (query.Count > 0 ? "?" + query : ""), true);
            }
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            this.Controls.Add(new zalvetra.at.Controls.SafeScriptManager());
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jQuery 1.3.2", this.Page.ResolveClientUrl("~/_layouts/scripts/jQuery/jquery-1.3.2.js"));
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jQuery Cookie Plugin", this.Page.ResolveClientUrl("~/_layouts/scripts/jQuery/jquery.cookie.js"));
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "TabsCssTheme", "<link rel=\"stylesheet\" href=\"" + this.Page.ResolveClientUrl("~/_layouts/styles/AjaxTabsTechnoratiTheme.css") + "\" type=\"text/css\" media=\"screen\" />", false);
            // This client handler is wired up by name at the end of this method. It saves the
            // container's client state into its hidden field and passes the new active index to
            // SetCookie under ACTIVE_TAB_INDEX_COOKIENAME.
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "zalvetra.at.sp.eb.Controls.TabBaseForm", @"var selectedTabChanged = function(sender, args) {
sender.get_clientStateField().value = sender.saveClientState();
SetCookie(""" + ACTIVE_TAB_INDEX_COOKIENAME + @""", sender._activeTabIndex,"""");
};", true);
            base.CreateChildControls();

            // Tab selection runs after base.CreateChildControls and is skipped when the container
            // holds no tabs.
            if (TabContainer.Tabs.Count > 0)
            {
                // An explicit SelectedTab in the query string wins over the cookie; a value that
                // does not parse or is no tab's index becomes tab 0.
                if (Request.QueryString.AllKeys.Contains(SELECTED_TAB_QUERYSTRING))
                {
                    // For example, with three tabs SelectedTab=2 selects the third tab, while 3,
                    // -1 or abc fall back to 0.
                    var index = int.TryParse(Request.QueryString[SELECTED_TAB_QUERYSTRING], out int value) && value >= 0 && value < TabContainer.Tabs.Count ? value : 0;
                    TabContainer.ActiveTabIndex = index;
                }
                else
                {
                    TabContainer.ActiveTabIndex = 0;
                    if (this.Page.Request.Cookies.AllKeys.Contains(ACTIVE_TAB_INDEX_COOKIENAME))
                    {
                        // The cookie is honoured only on postbacks with a non-empty value. A fresh
                        // load keeps tab 0, and the cookie is removed from the response
                        // collection.
                        if (this.Page.IsPostBack && !string.IsNullOrEmpty(this.Page.Request.Cookies[ACTIVE_TAB_INDEX_COOKIENAME].Value))
                        {
                            var index = int.Parse(this.Page.Request.Cookies[ACTIVE_TAB_INDEX_COOKIENAME].Value);
                            if (index < TabContainer.Tabs.Count)
                            {
                                TabContainer.ActiveTabIndex = index;
                            }
                        }
                        else
                        {
                            Response.Cookies.Remove(ACTIVE_TAB_INDEX_COOKIENAME);
                        }
                    }
                }
            }
            // Must match the function name declared in the script block above.
            TabContainer.OnClientActiveTabChanged = "selectedTabChanged";
        }

        /// <summary>
        /// Marks red the header of each tab holding a failed validator and strips the marking from
        /// all other tabs; a failed validator outside any tab marks none.
        /// </summary>
        protected override void OnInvalidSave()
        {
            //paint red color to TabHeaderText with invalid controls within tab
            var validPanels = new List<TabPanel>(TabContainer.Tabs.Cast<TabPanel>());
            foreach (var v in this.Page.Validators.OfType<IValidator>())
            {
                if (!v.IsValid)
                {
                    var tabPanel = GetTabPanel(v as Control);
                    validPanels.Remove(tabPanel);
                    // The prefix check keeps repeated failed saves from wrapping the same header
                    // twice.
                    if (tabPanel != null && !tabPanel.HeaderText.StartsWith("<span style='color:red;'>"))
                        tabPanel.HeaderText = string.Format("<span style='color:red;'>{0}</span>", tabPanel.HeaderText);
                }
            }

            //remove red painting from TabHeaderText where TabPanel doesn't contain invalid controls
            foreach (var panel in validPanels)
            {
                // Undoes the wrapping added above, so a tab whose validators now pass loses its
                // red header.
                panel.HeaderText = panel.HeaderText.Replace("<span style='color:red;'>", string.Empty).Replace("</span>", string.Empty);
            }

        }

        protected TabPanel GetTabPanel(Control control)
        {
            if (control == null) return null;
            if (control is TabPanel) return (TabPanel)control;
            // Climbs the naming-container chain, so the nearest enclosing TabPanel is returned;
            // reaching the top yields null.
            return GetTabPanel(control.NamingContainer);
        }
    }
}
