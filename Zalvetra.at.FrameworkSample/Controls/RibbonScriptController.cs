/*
 * Adds a page-level JavaScript function, singleItemSelected, that returns true only when exactly
 * one item is selected in the SharePoint list view.
 */
using Zalvetra.at.SharePoint.Controls;
using System;
using System.Web.UI;

namespace Zalvetra.at.FrameworkSample.Controls
{
    public class RibbonScriptController : RibbonScriptLoader
    {
        protected override void OnPreRender(EventArgs e)
        {
            // The type and key let the page register this block once, and the final true wraps it
            // in script tags.
            ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "singleItemSelected", @"
                    function singleItemSelected() { 
                        var items = SP.ListOperation.Selection.getSelectedItems(); 
                        var ci = CountDictionary(items); 
                        return (ci == 1); 
                    }
                ", true);

            base.OnPreRender(e);
        }
    }
}
