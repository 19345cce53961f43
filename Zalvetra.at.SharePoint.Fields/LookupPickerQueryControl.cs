using System;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.Fields {
    /// <summary>
    /// Query control of the LookupPicker dialog: searches the lookup list of the dialog's picker
    /// with the picker's own search (LookupPicker.SearchListItems), limited to the column chosen in
    /// the column drop-down, and shows the display columns.
    /// </summary>
    public class LookupPickerQueryControl : SimpleQueryControl {

        private LookupPicker LookupPicker {
            get { return ((LookupPickerDialog)PickerDialog).LookupPicker; }
        }

        /// <summary>
        /// Offers the search columns in the column drop-down: the lookup field first, then the
        /// additional search fields (kept in view state over postbacks).
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (ColumnList.Items.Count == 0) {
                SPList list = ((LookupPickerDialog)PickerDialog).List;
                foreach (string column in LookupPicker.PickerData.AllSearchFields.Distinct()) {
                    ColumnList.Items.Add(new ListItem(list.Fields.GetField(column).Title, column));
                }
            }
        }

        /// <summary>
        /// Fills the dialog's results with one row per matching item: the display columns plus
        /// "ID". An empty search lists all items only when the picker allows show all; otherwise
        /// only items whose chosen column (groupName) holds the text are shown.
        /// </summary>
        protected override int IssueQuery(string search, string groupName, int pageIndex, int pageSize) {
            LookupPickerData pickerData = LookupPicker.PickerData;
            if (string.IsNullOrEmpty(search) && !pickerData.AllowShowAll) {
                PickerDialog.ErrorMessage = Resources.Zalvetra_at_SharePoint_LookupPicker.ErrorEmptySearchText;
                return 0;
            }

            DataTable table = new DataTable();
            foreach (string column in pickerData.AllDisplayFields.Concat(new[] { "ID" }).Distinct()) {
                table.Columns.Add(column);
            }
            foreach (SPListItem item in LookupPicker.SearchListItems(search)) {
                if (!string.IsNullOrEmpty(search) && !string.IsNullOrEmpty(groupName)
                    && Convert.ToString(item[groupName]).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                DataRow row = table.NewRow();
                foreach (DataColumn column in table.Columns) {
                    row[column] = Convert.ToString(item[column.ColumnName]).Replace("string;#", "");
                }
                table.Rows.Add(row);
            }
            if (table.Rows.Count == 0) {
                PickerDialog.ErrorMessage = Resources.Zalvetra_at_SharePoint_LookupPicker.ErrorNoMatch;
            }
            PickerDialog.Results = table;
            return table.Rows.Count;
        }

        /// <summary>
        /// The chosen row's item, built as the picker builds a resolved entity.
        /// </summary>
        public override PickerEntity GetEntity(DataRow dr) {
            return LookupPicker.GetEntity(int.Parse(Convert.ToString(dr["ID"])));
        }
    }
}
