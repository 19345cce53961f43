using System;
using System.Data;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.Fields {
    /// <summary>
    /// Query control of the LookupPicker dialog: searches the lookup list of the dialog's picker
    /// with the picker's own search (LookupPicker.SearchListItems) and shows the display columns.
    /// </summary>
    public class LookupPickerQueryControl : SimpleQueryControl {

        private LookupPicker LookupPicker {
            get { return ((LookupPickerDialog)PickerDialog).LookupPicker; }
        }

        /// <summary>
        /// Fills the dialog's results with one row per matching item: the display columns plus
        /// "ID". An empty search lists all items only when the picker allows show all.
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
