/*
 * Defines a ribbon command, judged applicable through IsApplicableListItem for the Departments
 * list, that sends the user to the Employees list's new-item form in dialog mode. The form gets a
 * Source address that leads back to the calling page and carries the current item's ID.
 */
using System.Web;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Repositories;
using System.Web.UI;
using Zalvetra.at.FrameworkSample.Entities;
using Zalvetra.at.SharePoint.CustomActions;

namespace Zalvetra.at.FrameworkSample.CustomActions.AddEmployeeForm
{
    class AddEmployee : RibbonAction
    {
        public AddEmployee()
        {
            var config = new CustomActionConfig("Zalvetra.PageComponent.Command.AddEmployeeForm")
            {
                IsApplicable = IsApplicable,
                Callback = OnAddEmployeeFormClicked
            };
            RegisterCommand(config);
        }

        private bool IsApplicable()
        {
            return IsApplicableListItem("Lists/Departments");
        }

        private void OnAddEmployeeFormClicked(string command, Page page)
        {
            // The whole return address, including SelectedID, is URL-encoded so that its own ? and
            // = travel as the value of the single Source parameter.
            string source = HttpUtility.UrlEncode(page.Request.QueryString["Source"] + "?SelectedID=" + SPContext.Current.ItemId);
            string newFormUrl = string.Format("../../{0}?Source={1}&IsDlg=1",
                new ListRepository("Lists/Employees", SPContext.Current.Web).List.Forms[PAGETYPE.PAGE_NEWFORM].Url, source);
            page.Response.Redirect(newFormUrl, true);
        }
    }
}
