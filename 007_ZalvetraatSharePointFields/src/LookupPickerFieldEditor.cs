using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.Fields {
    /// <summary>
    /// Field editor for LookupPickerField: picks source site, list, main column, extra
    /// search/display columns, content types, multi-value, show-all and search scope.
    /// </summary>
    public class LookupPickerFieldEditor : UserControl, IFieldEditor {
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


        public bool DisplayAsNewSection {
            get {
                return false;
            }
        }

        public void InitializeWithField(SPField field) {
            _lookupPickerField = field as LookupPickerField;

            // Controls are filled only on the first request; on postback they keep their state,
            // and the index-changed handlers refill the dependent lists.
            if (this.Page.IsPostBack) { }
            else {
                FillWebDropDown();
                ListItem selectedWeb = null;
                if (_lookupPickerField != null && _lookupPickerField.LookupWebId != null)
                    selectedWeb = WebField.Items.FindByValue(_lookupPickerField.LookupWebId.ToString());
                // Falls back to the current site when the stored site is not in the collection or
                // no field is given; if neither matches, the next line throws.
                if(selectedWeb == null)
                    selectedWeb = WebField.Items.FindByValue(SPContext.Current.Web.ID.ToString());
                selectedWeb.Selected = true;
                // The list dropdown must be filled before the stored list can be looked up in it.
                FillListDropDown(selectedWeb.Value);

                ListItem selectedList = null;
                if (_lookupPickerField != null && _lookupPickerField.LookupListId != null)
                    selectedList = ListField.Items.FindByValue(_lookupPickerField.LookupListId.ToString());

                // Column, content type and option controls are filled only when the stored list is
                // found, so a new field shows just site and list.
                if (selectedList != null) {
                    selectedList.Selected = true;

                    Guid webID = new Guid(selectedWeb.Value);
                    Guid listID = new Guid(selectedList.Value);

                    using (SPWeb web = SPContext.Current.Site.OpenWeb(webID)) {
                        SPList list = web.Lists[listID];

                        FillMainDisplayColumnList(list);

                        FillAdditionalDisplayColumnsList(list);

                        FillContentTypes(list);

                        string mainDisplayField = _lookupPickerField.LookupField;
                        string[] additionalSearchColumnsFields = _lookupPickerField.AdditionalSearchFields;
                        string[] additionalDisplayColumnsFields = _lookupPickerField.AdditionalDisplayFields;

                        ListItem ddlMainDisplayField = MainDisplayColumnField.Items.FindByValue(mainDisplayField);
                        if (ddlMainDisplayField != null) {
                            ddlMainDisplayField.Selected = true;
                        }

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

                        // Content type selection goes through LookupPickerData.GetContentTypes, so
                        // stored ids are matched against the types the list has now.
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

                        // The stored scope is looked up here, but OnPreRender later clears and
                        // refills SearchScope, so this selection does not survive into the
                        // rendered page.
                        ListItem selectedScope = SearchScope.Items.FindByValue(_lookupPickerField.SearchScope);
                        if (selectedScope != null)
                            selectedScope.Selected = true;
                    }
                }

                // Site and list are locked once a field exists; OnSaveChange only writes them for
                // a new field, so changing them here would have no effect.
                if (field != null) {
                    WebField.Enabled = false;
                    ListField.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Labels and scope items are set on every request, after InitializeWithField and the
        /// postback handlers have run.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);

            AllowShowAll.Text = Zalvetra.at.SharePoint.Fields.Resources.Zalvetra_at_SharePoint_LookupPicker.AllowShowAll;
            IFC_AdditioanlSearchFields.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalSearchFields;
            IFC_AdditioanlDisplayFields.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalDisplayFields;
            IFC_LimitContentTypes.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.LimitContentTypes;
            IFC_Scope.LabelText = Resources.Zalvetra_at_SharePoint_LookupPicker.SearchScope;
            // Clearing and re-adding the scope items drops any selection made earlier in the
            // request, including the one from InitializeWithField.
            SearchScope.Items.Clear();
            SearchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeRecursiveAll, "RecursiveAll"));
            SearchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeNoFolders, "Recursive"));
            // An empty value means root-level items; LookupPicker sets no Scope view attribute for
            // it.
            SearchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeRootLevelItems, ""));
            SearchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeFilesOnly, "FilesOnly"));
        }

        public void OnSaveChange(SPField field, bool isNewField) {

            // Direct cast: throws if the editor is bound to any other field type.
            LookupPickerField lookupField = (LookupPickerField)field;

            if (isNewField) {
                // Site and list are written only for a new field; on edit the disabled dropdowns
                // are ignored.
                lookupField.LookupWebId = new Guid(WebField.SelectedValue);
                lookupField.LookupList = ListField.SelectedValue;
            }
            lookupField.LookupField = MainDisplayColumnField.SelectedValue;
            // Each multi-select is stored as the values of its checked items, giving an empty
            // array when none are checked.
            lookupField.AdditionalSearchFields = AdditionalSearchColumnsField.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            lookupField.AdditionalDisplayFields = AdditionalDisplayColumnsField.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            lookupField.ContentTypes = ContentTypes.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();

            lookupField.AllowMultipleValues = AllowMultiValue.Checked;
            lookupField.AllowShowAll = AllowShowAll.Checked;
            lookupField.SearchScope = SearchScope.SelectedValue;
        }

        /// <summary>
        /// Changing the site clears every control that depends on it so no column or content type
        /// from the old list remains.
        /// </summary>
        protected void WebField_SelectedIndexChanged(object sender, EventArgs e) {
            ListField.Items.Clear();

            MainDisplayColumnField.Items.Clear();
            AdditionalSearchColumnsField.Items.Clear();
            AdditionalDisplayColumnsField.Items.Clear();
            ContentTypes.Items.Clear();

            String selectedValue = WebField.SelectedValue;
            // The blank first entry has an empty value; parsing it as a Guid would throw, so it
            // just leaves the list empty.
            if (!string.IsNullOrEmpty(selectedValue)) {
                FillListDropDown(selectedValue);
            }

            Page.SetFocus(ListField);
        }
        /// <summary>
        /// Changing the list clears and refills columns and content types; options already set are
        /// kept.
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
                    FillMainDisplayColumnList(list);

                    FillAdditionalDisplayColumnsList(list);

                    FillContentTypes(list);
                }
            }
            Page.SetFocus(MainDisplayColumnField);
        }

        private void FillWebDropDown() {
            // Blank first entry forces an explicit choice and gives the site-change handler an
            // empty value to skip.
            WebField.Items.Add("");
            SPSite site = SPContext.Current.Site;
            foreach (SPWeb w in site.AllWebs) {
                // Every SPWeb from AllWebs is opened for this loop and disposed right after its
                // title and id are read.
                using (w) {
                    ListItem li = new ListItem();
                    li.Text = w.Title;
                    li.Value = w.ID.ToString();
                    WebField.Items.Add(li);
                }
            }
        }

        private void FillListDropDown(string webIDString) {
            // Blank first entry, as for the site dropdown; ListField_SelectedIndexChanged skips
            // it.
            ListField.Items.Add("");
            Guid webID = new Guid(webIDString);

            using (SPWeb web = SPContext.Current.Site.OpenWeb(webID)) {
                foreach (SPList l in web.Lists) {
                    // Hidden lists are left out, so a stored hidden list is not found and its
                    // settings are not loaded.
                    if (l.Hidden) continue;
                    ListItem li = new ListItem();
                    li.Text = l.Title;
                    li.Value = l.ID.ToString();
                    ListField.Items.Add(li);
                }
            }
        }

        private void FillMainDisplayColumnList(SPList list) {
            FillColumnList(list, MainDisplayColumnField.Items);
        }

        /// <summary>
        /// Search and display choices both take the same columns from GetDisplayColumns.
        /// </summary>
        private void FillAdditionalDisplayColumnsList(SPList list) {
            FillColumnList(list, AdditionalSearchColumnsField.Items);
            FillColumnList(list, AdditionalDisplayColumnsField.Items);
        }

        private void FillContentTypes(SPList list) {
            foreach (SPContentType ct in list.ContentTypes) {
                ContentTypes.Items.Add(new ListItem(ct.Name, ct.Id.ToString()));
            }
        }

        private void FillColumnList(SPList spList, ListItemCollection list) {
            foreach (var field in GetDisplayColumns(spList)) {
                // AuthoringInfo is appended to help tell apart columns that share a title; the
                // stored value is the internal name.
                var displayText = field.Title + " " + field.AuthoringInfo;
                var li = new ListItem(displayText);
                li.Value = field.InternalName;
                list.Add(li);
            }
        }
        /// <summary>
        /// Offers only columns with a text-like value: text, counter, calculated columns that
        /// output text and computed columns with EnableLookup; hidden fields are skipped.
        /// </summary>
        private IEnumerable<SPField> GetDisplayColumns(SPList list) {
            foreach (SPField field in list.Fields) {
                if (field.Hidden) continue;
                switch (field.Type) {
                    case SPFieldType.Calculated:
                        var calculatedField = ((SPFieldCalculated)field);
                        if (calculatedField.OutputType == SPFieldType.Text) {
                            yield return field;
                        }
                        break;
                    case SPFieldType.Computed:
                        var computedField = ((SPFieldComputed)field);
                        if (computedField.EnableLookup) {
                            yield return field;
                        }
                        break;
                    case SPFieldType.Text:
                    case SPFieldType.Counter:
                        yield return field;
                        break;
                }
            }
        }
    }
}
