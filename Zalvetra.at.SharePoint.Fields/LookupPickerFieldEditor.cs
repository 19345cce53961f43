/*
 * Edits the settings of a LookupPickerField: source web and list, main display column, extra
 * search and display columns, allowed content types, multi-value, show-all and search scope.
 * OnInit fills the scope dropdown, and InitializeWithField fills and preselects every other
 * control, but only on the first request. On later requests the two SelectedIndexChanged handlers
 * refill the dependent controls whenever the web or list changes, clearing everything below the
 * changed choice. OnSaveChange copies the control values back onto the field. It writes web and
 * list only for a new field, which matches InitializeWithField locking both dropdowns once a field
 * exists. The actual loading of dropdown and checkbox items is done by LookupEditorDataCollector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.Fields {
    public class LookupPickerFieldEditor : UserControl, IFieldEditor {
        /// <summary>
        /// Set by InitializeWithField; it becomes null when the field passed in is null or is not a
        /// LookupPickerField.
        /// </summary>
        private LookupPickerField _lookupPickerField = null;

        protected DropDownList WebField = null;
        protected DropDownList ListField = null;
        protected DropDownList MainDisplayColumnField = null;
        protected CheckBoxList AdditionalSearchColumnsField = null;
        protected CheckBoxList AdditionalDisplayColumnsField = null;
        protected CheckBoxList ContentTypes = null;
        protected CheckBox AllowMultiValue = null;
        protected CheckBox AllowShowAll = null;
        protected DropDownList SearchScope = null;

        protected InputFormControl IFC_Scope = null;
        protected InputFormControl IFC_LimitContentTypes = null;
        protected InputFormControl IFC_AdditioanlDisplayFields = null;
        protected InputFormControl IFC_AdditioanlSearchFields = null;


        /// <summary>
        /// Returning false keeps these controls inside the existing column settings instead of
        /// giving them a section of their own.
        /// </summary>
        public bool DisplayAsNewSection {
            get {
                return false;
            }
        }

        public void InitializeWithField(SPField field) {
            _lookupPickerField = field as LookupPickerField;

            // Nothing is refilled on postbacks, so selections made by the user and by the handlers
            // below are not reset to the stored values.
            if (this.Page.IsPostBack) { }
            else {
                LookupEditorDataCollector.FillWebsList(WebField);
                ListItem selectedWeb = null;
                if (_lookupPickerField != null && _lookupPickerField.LookupWebId != null)
                    selectedWeb = WebField.Items.FindByValue(_lookupPickerField.LookupWebId.ToString());
                // Falls back to the current web when no stored web is found among the dropdown
                // items.
                if(selectedWeb == null)
                    selectedWeb = WebField.Items.FindByValue(SPContext.Current.Web.ID.ToString());
                selectedWeb.Selected = true;
                // The chosen web's lists must be loaded first, because the stored list can only be
                // found among items that already exist.
                LookupEditorDataCollector.FillListsList(ListField, selectedWeb.Value);

                ListItem selectedList = null;
                if (_lookupPickerField != null && _lookupPickerField.LookupListId != null)
                    selectedList = ListField.Items.FindByValue(_lookupPickerField.LookupListId.ToString());

                // Columns, content types and option checkboxes are filled only when the stored
                // list is found; otherwise they stay empty until the user picks a list and
                // ListField_SelectedIndexChanged fills them.
                if (selectedList != null) {
                    selectedList.Selected = true;

                    Guid webID = new Guid(selectedWeb.Value);
                    Guid listID = new Guid(selectedList.Value);

                    // The web is opened only for the time it takes to fill the controls and is
                    // disposed by the using block.
                    using (SPWeb web = SPContext.Current.Site.OpenWeb(webID)) {
                        SPList list = web.Lists[listID];

                        // Filling has to come before the selections below, since FindByValue only
                        // matches items that are already present.
                        LookupEditorDataCollector.FillWithList(MainDisplayColumnField, AdditionalSearchColumnsField, AdditionalDisplayColumnsField, ContentTypes, list);

                        string mainDisplayField = _lookupPickerField.LookupField;
                        string[] additionalSearchColumnsFields = _lookupPickerField.AdditionalSearchFields;
                        string[] additionalDisplayColumnsFields = _lookupPickerField.AdditionalDisplayFields;

                        ListItem mainDisplayItem = MainDisplayColumnField.Items.FindByValue(mainDisplayField);
                        if (mainDisplayItem != null) {
                            mainDisplayItem.Selected = true;
                        }

                        // Stored column names that the list no longer offers are skipped without
                        // notice; the same applies to display columns and content types below.
                        if (additionalSearchColumnsFields != null && additionalSearchColumnsFields.Length > 0) {
                            foreach (string s in additionalSearchColumnsFields) {
                                ListItem li = AdditionalSearchColumnsField.Items.FindByValue(s);
                                if (li != null) {
                                    li.Selected = true;
                                }
                            }
                        }

                        if (additionalDisplayColumnsFields != null && additionalDisplayColumnsFields.Length > 0) {
                            foreach (string s in additionalDisplayColumnsFields) {
                                ListItem li = AdditionalDisplayColumnsField.Items.FindByValue(s);
                                if (li != null) {
                                    li.Selected = true;
                                }
                            }
                        }

                        // The stored content type values are resolved against the list, then
                        // matched to checkbox items by the string form of their Id.
                        SPContentType[] allowedCT = LookupPickerData.GetContentTypes(list, _lookupPickerField.ContentTypes);
                        if (allowedCT != null && allowedCT.Length > 0) {
                            foreach (SPContentType cT in allowedCT) {
                                ListItem li = ContentTypes.Items.FindByValue(cT.Id.ToString());
                                if (li != null) {
                                    li.Selected = true;
                                }
                            }
                        }

                        AllowMultiValue.Checked = _lookupPickerField != null ? _lookupPickerField.AllowMultipleValues : false;
                        AllowShowAll.Checked = _lookupPickerField != null ? _lookupPickerField.AllowShowAll : false;

                        // The scope items were filled in OnInit, so the stored scope can be selected.
                        ListItem selectedScope = SearchScope.Items.FindByValue(_lookupPickerField.SearchScope);
                        if (selectedScope != null)
                            selectedScope.Selected = true;
                    }
                }

                // Once a field exists, its web and list cannot be changed here. OnSaveChange
                // therefore writes those two only when isNewField is true.
                if (field != null) {
                    WebField.Enabled = false;
                    ListField.Enabled = false;
                }
            }
        }

        /// <summary>
        /// The scope items are filled once, before InitializeWithField selects the stored scope.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            LookupEditorDataCollector.FillSearchScope(SearchScope);
        }

        /// <summary>
        /// Labels are set on every request, after InitializeWithField and the postback handlers
        /// have run.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);

            AllowShowAll.Text = Zalvetra.at.SharePoint.Fields.Resources.Zalvetra_at_SharePoint_LookupPicker.AllowShowAll;
            IFC_AdditioanlSearchFields.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalSearchFields;
            IFC_AdditioanlDisplayFields.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalDisplayFields;
            IFC_LimitContentTypes.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.LimitContentTypes;
            IFC_Scope.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.SearchScope;
        }

        public void OnSaveChange(SPField field, bool isNewField) {

            // The field must be a LookupPickerField, because this is a direct cast rather than an
            // as-conversion.
            LookupPickerField lookupField = (LookupPickerField)field;

            if (isNewField) {
                lookupField.LookupWebId = new Guid(WebField.SelectedValue);
                lookupField.LookupList = ListField.SelectedValue;
            }
            lookupField.LookupField = MainDisplayColumnField.SelectedValue;
            // Each checkbox list is saved as the values of its checked items in display order;
            // when nothing is checked the result is an empty array, not null.
            lookupField.AdditionalSearchFields = AdditionalSearchColumnsField.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            lookupField.AdditionalDisplayFields = AdditionalDisplayColumnsField.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            lookupField.ContentTypes = ContentTypes.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();

            lookupField.AllowMultipleValues = AllowMultiValue.Checked;
            lookupField.AllowShowAll = AllowShowAll.Checked;
            lookupField.SearchScope = SearchScope.SelectedValue;
        }

        protected void WebField_SelectedIndexChanged(object sender, EventArgs e) {
            // A new web invalidates every choice below it, so the lists, columns and content types
            // are cleared together. The lists are refilled only when a web value is selected.
            ListField.Items.Clear();

            MainDisplayColumnField.Items.Clear();
            AdditionalSearchColumnsField.Items.Clear();
            AdditionalDisplayColumnsField.Items.Clear();
            ContentTypes.Items.Clear();

            String selectedValue = WebField.SelectedValue;
            if (!string.IsNullOrEmpty(selectedValue)) {
                LookupEditorDataCollector.FillListsList(ListField, selectedValue);
            }

            Page.SetFocus(ListField);
        }
        /// <summary>
        /// A new list clears the column and content type controls and refills them from that list.
        /// The web comes from the web dropdown's current selection, and focus then moves to the
        /// main display column.
        /// </summary>
        protected void ListField_SelectedIndexChanged(object sender, System.EventArgs e) {
            AdditionalSearchColumnsField.Items.Clear();
            AdditionalDisplayColumnsField.Items.Clear();

            MainDisplayColumnField.Items.Clear();
            ContentTypes.Items.Clear();

            string selectedList = ListField.SelectedValue;

            if (!string.IsNullOrEmpty(selectedList)) {
                Guid webID = new Guid(WebField.SelectedValue);
                Guid listID = new Guid(ListField.SelectedValue);

                using (SPWeb web = SPContext.Current.Site.OpenWeb(webID)) {
                    SPList list = web.Lists[listID];
                    LookupEditorDataCollector.FillWithList(MainDisplayColumnField, AdditionalSearchColumnsField, AdditionalDisplayColumnsField, ContentTypes, list);
                }
            }
            Page.SetFocus(MainDisplayColumnField);
        }
    }
}
