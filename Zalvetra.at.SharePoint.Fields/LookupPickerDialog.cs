using System.Collections;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System;
using System.Web.UI;

namespace Zalvetra.at.SharePoint.Fields
{
    /// <summary>
    /// Represents a custom picker dialog, which is rendered when the user
    /// clicks the picker button.
    /// </summary>
    public class LookupPickerDialog : PickerDialog
    {
        private SPWeb _web = null;
        private SPList _list = null;

        /// <summary>
        /// Create the picker dialog, and define the query control, result
        /// control, and traditional editor control.
        /// </summary>
        public LookupPickerDialog() : base(new LookupPickerQueryControl(),
                                          new TableResultControl(),
                                          new LookupPicker())
        {
        }

        /// <summary>
        /// Get a reference to the custom traditional editor control.
        /// </summary>
        internal LookupPicker LookupPicker
        {
            get { return (LookupPicker)EditorControl; }
        }

        public SPWeb Web
        {
            get
            {
                if (_web == null)
                {
                    var site = SPContext.Current.Site;
                    // The web is opened lazily from the picker data's WebID and kept for the
                    // lifetime of the dialog. Dispose releases it.
                    _web = site.OpenWeb(LookupPicker.PickerData.WebID);
                }

                return _web;
            }
        }

        /// <summary>
        /// Only the web opened here is disposed. The list belongs to that web, and the site comes
        /// from the current context.
        /// </summary>
        public override void Dispose()
        {
            if (_web != null)
            {
                _web.Dispose();
            }

            base.Dispose();
        }

		public SPList List
        {
            get
            {
                if (_list == null)
                {
                    // The list is looked up in the web by the stored ListID on first use, then
                    // cached.
                    _list = Web.Lists[LookupPicker.PickerData.ListID];
                }

                return _list;
            }
        }

        /// <summary>
        /// Set a title header on the dialog.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            DialogTitle = Resources.Zalvetra_at_SharePoint_LookupPicker.LookupPickerDialogTitle;
            // Reading List here opens the web and list during load, so a bad WebID or ListID fails
            // at this point.
            Description = string.Format(Resources.Zalvetra_at_SharePoint_LookupPicker.LookupPickerDialogHeader, List.Title);
            
            base.OnLoad(e);
        }

        /// <summary>
        /// Use this event handler to perform configurations to child controls in
        /// the dialog. Configurations must occur in this event rather than OnLoad.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            TableResultControl resultControl = (TableResultControl)ResultControl;
            //Show Name
            ArrayList columnDisplayNames = resultControl.ColumnDisplayNames;
            //List internal Name
            ArrayList columnNames = resultControl.ColumnNames;
            ArrayList columnWidths = resultControl.ColumnWidths;

            // The width is divided with integer division. With 3 fields each column gets 33%, so
            // the columns total 99%. An empty field array throws a division by zero.
            int percentage = 100/LookupPicker.PickerData.AllDisplayFields.Length;
            foreach(string column in LookupPicker.PickerData.AllDisplayFields)
            {
                CreateResultColumn(columnDisplayNames, columnNames, columnWidths, percentage, column);
            }
            RenderBranding();

            base.OnPreRender(e);
        }

        private void CreateResultColumn(ArrayList columnDisplayNames, ArrayList columnNames, ArrayList columnWidths, int percentage, string fieldName)
        {
            // The field is looked up before the duplicate check, so an unknown name fails even if
            // it would have been skipped.
            var field = List.Fields.GetField(fieldName);

            // A field already in the column list is skipped, so repeated names add no extra
            // column. Its width share is still reserved in the percentage.
            if (columnNames.Contains(fieldName)) return;

            columnDisplayNames.Add(field.Title);
            columnNames.Add(fieldName);
            columnWidths.Add(string.Format("{0}%", percentage));
        }

        private void RenderBranding()
        {

            var literal = new LiteralControl();
            literal.Text = Resources.Zalvetra_at_SharePoint_LookupPicker.BrandingText;
            Controls.Add(literal);
        }

    }
}
