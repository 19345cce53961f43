using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;

namespace zalvetra.at.sp.Controls.Validators
{
    public class UniqueFieldValidator : CustomValidator
    {
        public UniqueFieldValidator()
        {
            
        }

        /// <summary>Internal name of the field whose value must be unique in the list.</summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Rejects the value when any other item in the current list (not the item being
        /// edited) already holds it in the queried field; otherwise falls back to the base custom
        /// validation. The value is XML-escaped before it goes into the CAML query.
        /// </summary>
        protected override bool OnServerValidate(string value)
        {
            var query = new SPQuery()
            {
                Query = string.Format("<Where><Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq></Where>", FieldName, System.Security.SecurityElement.Escape(value))
            };
            // Runs against the list of the current SharePoint context, so it only works on pages
            // that have one.
            var items = SPContext.Current.List.GetItems(query);
            if (items.Cast<SPListItem>().Any(i => i.ID != SPContext.Current.ItemId))
                return false;

            return base.OnServerValidate(value);
        }
    }
}
