/*
 * User control that adds no behavior of its own; its OnInit only calls the base implementation.
 */
using System;

namespace Zalvetra.at.SharePoint.MPSTemplate.MPSRedirect
{
    public class MPSRedirect : System.Web.UI.UserControl
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
    }
}
