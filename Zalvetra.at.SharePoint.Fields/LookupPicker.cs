/*
 * Provides an entity editor that resolves typed text to items of a single SharePoint list, driven
 * by a LookupPickerData object kept serialized in CustomProperty. PickerData is deserialized
 * lazily and decides which web and list are opened, which fields are searched and shown, and
 * whether several values may be picked. ValidateEntity runs the CAML search built by GetCaml and
 * SearchListItems and stores the hits in _currentMatches. ResolveErrorBySearch reuses those stored
 * hits rather than querying again. GetEntity turns a list item into a resolved PickerEntity, and
 * the web opened for searching is disposed together with the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Zalvetra.at.SharePoint.Utils;


namespace Zalvetra.at.SharePoint.Fields {
    public class LookupPicker : EntityEditorWithPicker {
        /// <summary>
        /// Hits of the most recent ValidateEntity search; ResolveErrorBySearch builds its
        /// suggestions from these, so it has nothing to offer until a validation has run on this
        /// instance.
        /// </summary>
        SPListItemCollection _currentMatches;
        LookupPickerData _pickerData;
        SPWeb _web;
        SPList _list;

        /// <summary>
        /// The getter deserializes CustomProperty once and caches the result. The setter keeps the
        /// cache and CustomProperty in step, and assigning null clears both.
        /// </summary>
        public LookupPickerData PickerData {
            get {
                if (_pickerData == null) {
                    _pickerData = LookupPickerData.Deserialize(this.CustomProperty);
                }
                return _pickerData;
            }
            set {
                if (value != null) {
                    _pickerData = value;
                    this.CustomProperty = LookupPickerData.Serialize(value);
                }
                else {
                    this.CustomProperty = null;
                    _pickerData = null;
                }
            }
        }


        private SPWeb Web {
            get {
                if (_web == null) {
                    // Opened on first access from PickerData.WebID and held by this control until
                    // Dispose.
                    this._web = SPContext.Current.Site.OpenWeb(PickerData.WebID);
                }
                return this._web;
            }
        }


        private SPList List {
            get {
                if (_list == null) {
                    // Resolved by ListID inside the cached web and cached in turn, so every search
                    // hits the same list object.
                    _list = Web.Lists[PickerData.ListID];
                }
                return this._list;
            }
        }


        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            this.PickerDialogType = typeof(LookupPickerDialog);
            this.ValidatorEnabled = true;
            this.AllowTypeIn = true;
            // Reading PickerData here deserializes CustomProperty, so the picker data must already
            // be stored by the time Init runs.
            MultiSelect = PickerData.AllowMultiValue;
        }

        public override PickerEntity ValidateEntity(PickerEntity needsValidation) {
            // Entities that are already resolved pass through untouched. Otherwise exactly one hit
            // replaces the entity with a resolved one, while zero or several hits leave it
            // unresolved with an explanatory description.
            if (needsValidation.IsResolved) {
                return needsValidation;
            }
            // Removes every "string;#" from the typed text and writes the cleaned text back onto
            // the entity before searching, so "string;#Vienna" is searched as "Vienna".
            string text = needsValidation.DisplayText = needsValidation.DisplayText.Replace("string;#", "");
            this._currentMatches = SearchListItems(text);
            switch (_currentMatches.Count) {
                case 0:
                    needsValidation.Description = "No match";
                    break;
                case 1:
                    needsValidation = GetEntity(_currentMatches[0]);
                    break;
                default:
                    needsValidation.Description = "Multiple matches";
                    break;
            }
            return needsValidation;
        }


        protected override PickerEntity[] ResolveErrorBySearch(string unresolvedText) {
            // Returns null when the last search found nothing or the text is empty; otherwise it
            // returns one entity per stored hit, whatever unresolvedText contains.
            if (_currentMatches == null || _currentMatches.Count == 0) {
                return null;
            }

            List<PickerEntity> entityList = null;
            if ((unresolvedText != null) && unresolvedText.Length > 0 && _currentMatches.Count > 0) {
                entityList = new List<PickerEntity>();
                foreach (SPListItem item in _currentMatches) {
                    entityList.Add(GetEntity(item));
                }
            }
            return (entityList != null) ? entityList.ToArray() : null;
        }

        public override void Dispose() {
            // Only the web opened through the Web property is disposed; _web stays null if that
            // property was never read.
            if (_web != null) {
                _web.Dispose();
            }
            base.Dispose();
        }

        public PickerEntity GetEntity(int id) {
            // An id of 0 yields null, and any exception raised while fetching the item is
            // swallowed and also yields null.
            if (id == 0) return null;
            try {
                SPListItem item = List.GetItemById(id);
                return (item != null) ? GetEntity(item) : null;
            }
            catch {
                return null;
            }
        }


        private PickerEntity GetEntity(SPListItem item) {
            // Key is the item ID. Item 7 with lookup value "Vienna" gets the description "7 -
            // Vienna". EntityData receives the raw lookup value, then each additional search
            // field, then "ID"; later writes with the same name overwrite earlier ones.
            string text = Convert.ToString(item[PickerData.LookupField]).Replace("string;#", "");
            PickerEntity entity = new PickerEntity() {
                DisplayText = text,
                Key = item.ID.ToString(),
                Description = item.ID.ToString() + " - " + text,
                IsResolved = true
            };
            entity.EntityData.Add(PickerData.LookupField, item[PickerData.LookupField]);
            for (int i = 0; i < PickerData.AdditionalSearchFields.Length; i++) {
                entity.EntityData[PickerData.AdditionalSearchFields[i]] = item[PickerData.AdditionalSearchFields[i]];
            }
            entity.EntityData["ID"] = entity.Key;
            return entity;
        }


        protected internal SPListItemCollection SearchListItems(string text) {
            SPQuery q = new SPQuery();

            q = QueryBuilder.Where(q, GetCaml(text));
            if (!string.IsNullOrEmpty(PickerData.SearchScope)) {
                // For example, a SearchScope of "Recursive" produces the view attribute
                // Scope="Recursive"; an empty scope leaves the view attributes unchanged.
                q.ViewAttributes = string.Format("Scope=\"{0}\"", PickerData.SearchScope);
            }
            
            return List.GetItems(q);
        }

        protected IQueryBuilderExpression GetCaml(string text) {
            // The text must be contained in the lookup field or in any additional search field. If
            // content types are configured, that OR group is ANDed with an OR over them. With
            // Title, City and one type X this gives (Title contains t OR City contains t) AND
            // (type is X).
            QueryBuilderConnective expression = QueryBuilder.Or(QueryBuilder.Contains(PickerData.LookupField, text));
            foreach (string searchField in PickerData.AdditionalSearchFields) {
                expression.Add(QueryBuilder.Contains(searchField, text));
            }

            SPContentType[] contentTypes = PickerData.GetContentTypes(List);
            if (contentTypes.Length > 0) {
                expression = QueryBuilder.And(
                    expression,
                    QueryBuilder.Or(contentTypes.Select(cT=>QueryBuilder.IsContentType(cT.Id)).ToArray())
                );
            }

            return expression;
        }
    }
}
