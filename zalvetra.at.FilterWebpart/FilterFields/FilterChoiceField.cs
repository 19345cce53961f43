/*
 * Provides a drop-down filter whose options are the distinct values of the covered fields across
 * the filter container's list items, and turns the chosen option into a CAML equality query.
 * AddListItems builds the options: a default entry first, then the collected values sorted by
 * text. Lookup and user values become id/text pairs, booleans become True/False with their display
 * text, and other fields use their display text. OnPreRender rebuilds the options unless the Value
 * setter has already filled them, and the setter selects the option whose value or text matches.
 * On postbacks, Value reads the posted selection; otherwise it falls back to the drop-down's
 * current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Utils;


namespace zalvetra.at.FilterWebpart.FilterFields
{
    public class FilterChoiceField : FilterField
    {

        protected DropDownList dd = new DropDownList();

        public override object DefaultValue
        {
            get
            {
                // An empty default becomes "(all)", which is also the first option;
                // FilterField.GetQuery builds no query while Value equals the default.
                return !string.IsNullOrEmpty(Convert.ToString(base.DefaultValue)) ? base.DefaultValue : "(all)";
            }

            set
            {
                base.DefaultValue = value;
            }
        }

        /// <summary>
        /// The value, selected as filter
        /// </summary>
        private object _value = null;
        public override object Value
        {
            get
            {
                // Value is only looked up while it is empty; on postback, the drop-down's posted
                // form field is used, and otherwise its current selection.
                if (string.IsNullOrEmpty(Convert.ToString(_value)))
                {
                    if (this.Page != null && this.Page.IsPostBack)
                    {
                        _value = Context.Request.Form[dd.UniqueID];
                    }

                    // When a value was posted, it is copied into the drop-down's selection.
                    if (_value == null)
                        _value = dd.SelectedValue;
                    else
                        dd.SelectedValue = _value.ToString();
                }
                return _value;
            }
            set
            {
                _value = value;
                this.EnsureChildControls();
                // Fills the options on demand so the match below has something to search; clearing
                // clearItems then stops OnPreRender from rebuilding them and losing the selection.
                if (dd.Items.Count == 0)
                {
                    AddListItems();
                    clearItems = false; // don't overwrite items...

                }

                // Matches by value or by non-empty text, e.g. a lookup option with text "Vienna"
                // and value "7" is found by either "7" or "Vienna", and the option's value is
                // stored. When nothing matches, _value keeps the raw input.
                ListItem matchingItem = dd.Items.Cast<ListItem>().FirstOrDefault(i => i.Value == Convert.ToString(value) || ! string.IsNullOrEmpty(i.Text) &&  i.Text == Convert.ToString(value));
                if (matchingItem != null)
                {
                    dd.SelectedValue = matchingItem.Value;
                    _value = matchingItem.Value;
                }
            }
        }

        public string TypedValue
        {
            get
            {
                return GetTypedValue<string>();
            }
        }

        public override Control FilterControl { get { return dd; } }

        /// <summary>
        /// Compares the field with the chosen option's value: lookup ids for lookups and users,
        /// True/False for booleans, the shown text otherwise (as AddListItems fills them).
        /// </summary>
        protected override IQueryBuilderExpression GetQuery(SPField field)
        {
            if (string.IsNullOrEmpty(TypedValue))
                return null;
            // Lookup and user options carry the lookup id as their value, so that value is
            // compared as a number.
            if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User || field.TypeAsString == "LookupPicker")
                return QueryBuilder.EqLookup(field.InternalName, GetTypedValue<int>());
            if (field.Type == SPFieldType.Boolean)
                return QueryBuilder.Eq(field.InternalName, GetTypedValue<bool>());
            return QueryBuilder.Eq(field.InternalName, TypedValue);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // With partial rendering, a change of selection calls doPostBackSearch with this
            // ControlID instead of posting the form normally.
            if (FilterContainer != null && FilterContainer.EnablePartialRendering)
                dd.Attributes.Add("onchange", "javascript:doPostBackSearch('" + ControlID + "'); return false;");
        }

        #region Clearing items
        bool clearItems = true;
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (clearItems)
                AddListItems();

        }

        private void AddListItems()
        {
            // Options are rebuilt unless this postback was raised by this filter itself (its
            // ControlID as __EventArgument), in which case the list stays as it was when the user
            // picked.
            if (!Page.IsPostBack || !(Page.Request.Form["__EventArgument"] == ControlID))
            {
                dd.Items.Clear();
                dd.Items.Add(Convert.ToString(DefaultValue));
                if (FilterContainer != null)
                {
                    List<ListItem> items = new List<ListItem>();
                    foreach (SPListItem i in FilterContainer.ListItems)
                    {

                        foreach (SPField field in Fields)
                        {
                            List<ListItem> tmp = new List<ListItem>();

                            #region Load item-values
                            switch (field.Type)
                            {
                                case SPFieldType.Invalid:
                                case SPFieldType.Lookup:
                                case SPFieldType.User:
                                {
                                    // Invalid-typed fields are read as lookups only when they are
                                    // LookupPicker fields; other Invalid fields add no option.
                                    if (field.Type != SPFieldType.Invalid || field.TypeAsString == "LookupPicker")
                                    {
                                        // The raw value is parsed as a lookup collection, so
                                        // multi-value lookups and users add one option per entry.
                                        SPFieldLookupValueCollection rval =
                                            new SPFieldLookupValueCollection(Convert.ToString(i[field.InternalName]));

                                        foreach (SPFieldLookupValue rItem in rval)
                                            tmp.Add(new ListItem(rItem.LookupValue, rItem.LookupId.ToString()));
                                    }
                                    break;
                                }

                                case SPFieldType.Boolean:
                                {
                                    // The option value is the boolean as text (True or False), for
                                    // the Boolean branch of GetQuery to convert back.
                                    tmp.Add(new ListItem(field.GetFieldValueAsText(i[field.InternalName]),
                                        Convert.ToBoolean(i[field.InternalName]).ToString()));
                                    break;
                                }
                                
                                case SPFieldType.Calculated:
                                default:
                                    // A text-only ListItem uses its display text as its value too.
                                    tmp.Add(new ListItem(field.GetFieldValueAsText(i[field.InternalName])));
                                    break;
                            }
                            #endregion

                            // Duplicates across items and fields are dropped by ListItem equality,
                            // which compares both text and value, so the same text under two
                            // lookup ids appears twice.
                            foreach (ListItem li in tmp)
                                if (li != null && !items.Contains(li))
                                    items.Add(li);
                        }
                    }
                    // Sorted by text; the default entry stays first because it was added before
                    // this range.
                    items = items.OrderBy(li => li.Text).ToList();
                    dd.Items.AddRange(items.ToArray());
                }

                // After a rebuild on postback, the previous choice is restored if it is still an
                // option, except when the container signals a Reset, which leaves the default
                // selected.
                if (this.Page != null && this.Page.IsPostBack && this.FilterContainer.Event != zalvetra.at.FilterWebpart.FilterControl.EventEnum.Reset)
                {
                    if (dd.Items.Cast<ListItem>().Any(li => li.Value == Convert.ToString(Value))) dd.SelectedValue = Convert.ToString(Value);
                }
            }
        }
        #endregion

    }

}
