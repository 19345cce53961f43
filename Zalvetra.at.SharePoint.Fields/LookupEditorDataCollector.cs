/*
 * Fills the editor choices in a fixed order: web, then list, then the list's columns and content
 * types. FillWebsList puts web IDs as item values, and FillListsList parses the chosen one back
 * into a Guid. List IDs go to the string overload of FillWithList, which opens the web and passes
 * the SPList on to the SPList overload. That overload fills the main, search and display column
 * choices through FillColumnList from GetDisplayColumns, then lists the content types.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Fields {
    /// <summary>
    /// Fills the choices of the LookupPicker editors (field editor and lookup filter editor part):
    /// webs, lists, columns, content types and search scopes. Each call clears its targets first.
    /// </summary>
    public static class LookupEditorDataCollector {

        /// <summary>
        /// Each entry shows resource text and carries a fixed scope value; the root-level entry's
        /// value is an empty string.
        /// </summary>
        public static void FillSearchScope(DropDownList searchScope) {
            searchScope.Items.Clear();
            searchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeRecursiveAll, "RecursiveAll"));
            searchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeNoFolders, "Recursive"));
            searchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeRootLevelItems, ""));
            searchScope.Items.Add(new ListItem(Resources.Zalvetra_at_SharePoint_LookupPicker.ScopeFilesOnly, "FilesOnly"));
        }

        /// <summary>
        /// The blank first entry stands for "no web chosen".
        /// </summary>
        public static void FillWebsList(DropDownList webField) {
            webField.Items.Clear();
            webField.Items.Add("");
            SPSite site = SPContext.Current.Site;
            // Every web of the current site collection is listed, and each SPWeb from AllWebs is
            // disposed once its title and ID are read. The ID goes in as a GUID string, so
            // FillListsList can parse it back.
            foreach (SPWeb w in site.AllWebs) {
                using (w) {
                    ListItem li = new ListItem();
                    li.Text = w.Title;
                    li.Value = w.ID.ToString();
                    webField.Items.Add(li);
                }
            }
        }

        public static void FillListsList(DropDownList listField, string webIDString) {
            listField.Items.Clear();
            // Blank first entry, as for the site dropdown; the list-change handlers skip it.
            listField.Items.Add("");
            // No web chosen yet (blank site entry, unconfigured part): only the blank entry.
            if (string.IsNullOrEmpty(webIDString)) return;
            // A non-empty value that is not a GUID string makes new Guid throw a FormatException.
            Guid webID = new Guid(webIDString);

            // The web is opened by ID from the current site collection and disposed after its
            // lists are read. Hidden lists are skipped.
            using (SPWeb web = SPContext.Current.Site.OpenWeb(webID)) {
                foreach (SPList l in web.Lists) {
                    if (l.Hidden) continue;
                    ListItem li = new ListItem();
                    li.Text = l.Title;
                    li.Value = l.ID.ToString();
                    listField.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Fills columns and content types of the list; the blank list entry leaves them empty.
        /// </summary>
        public static void FillWithList(DropDownList mainDisplayColumnField, CheckBoxList additionalSearchColumnsField, CheckBoxList additionalDisplayColumnsField, CheckBoxList contentTypes, string webId, string listId) {
            // A blank list ID passes a null list on, so the targets are still cleared and left
            // empty.
            if (string.IsNullOrEmpty(listId)) {
                FillWithList(mainDisplayColumnField, additionalSearchColumnsField, additionalDisplayColumnsField, contentTypes, null);
                return;
            }
            // webId must be a GUID string here. The web stays open until the SPList overload has
            // read the list's fields and content types, because that call runs inside the using
            // block.
            using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webId))) {
                FillWithList(mainDisplayColumnField, additionalSearchColumnsField, additionalDisplayColumnsField, contentTypes, web.Lists[new Guid(listId)]);
            }
        }

        public static void FillWithList(DropDownList mainDisplayColumnField, CheckBoxList additionalSearchColumnsField, CheckBoxList additionalDisplayColumnsField, CheckBoxList contentTypes, SPList list) {
            mainDisplayColumnField.Items.Clear();
            additionalSearchColumnsField.Items.Clear();
            additionalDisplayColumnsField.Items.Clear();
            contentTypes.Items.Clear();
            if (list == null) return;
            // Main, search and display choices all take the same columns from GetDisplayColumns.
            FillColumnList(list, mainDisplayColumnField.Items);
            FillColumnList(list, additionalSearchColumnsField.Items);
            FillColumnList(list, additionalDisplayColumnsField.Items);
            // Each content type's value is its Id in string form.
            foreach (SPContentType ct in list.ContentTypes) {
                contentTypes.Items.Add(new ListItem(ct.Name, ct.Id.ToString()));
            }
        }

        private static void FillColumnList(SPList spList, ListItemCollection items) {
            foreach (var field in GetDisplayColumns(spList)) {
                // The text is the title and AuthoringInfo joined by a space, for example "Name"
                // and "(Required)" give "Name (Required)". The value is the internal name.
                var displayText = field.Title + " " + field.AuthoringInfo;
                var li = new ListItem(displayText);
                li.Value = field.InternalName;
                items.Add(li);
            }
        }
        /// <summary>
        /// Lazily yields visible fields of these kinds: Text and Counter fields, Calculated fields
        /// whose output is Text, and Computed fields with EnableLookup. Every other type is
        /// skipped. Each FillColumnList call enumerates list.Fields again, so FillWithList reads
        /// the fields three times.
        /// </summary>
        private static IEnumerable<SPField> GetDisplayColumns(SPList list) {
            foreach (SPField field in list.Fields) {
                if (field.Hidden) continue;
                switch (field.Type) {
                    case SPFieldType.Calculated:
                        var calculatedField = (SPFieldCalculated)field;
                        if (calculatedField.OutputType == SPFieldType.Text) {
                            yield return field;
                        }
                        break;
                    case SPFieldType.Computed:
                        var computedField = (SPFieldComputed)field;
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
