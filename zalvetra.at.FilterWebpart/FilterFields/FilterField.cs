using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using zalvetra.at.FilterWebpart.FilterFields;
using Zalvetra.at.SharePoint.Utils;
using Microsoft.SharePoint;

namespace zalvetra.at.FilterWebpart.FilterFields
{
    /// <summary>
    /// Base for one filter input of the filter web part: owns the input control and turns its value
    /// into a query over one or more list fields.
    /// </summary>
    public abstract class FilterField : WebControl, INamingContainer
    {
        private List<SPField> _fields;
        private FilterControl _filtercontainer;

        public UpdatePanel FilterUpdatePanel;
        
        public abstract object Value { get; set; }

        /// <summary>
        /// The filter-field, which should be displayed, to edit the filter-properties.
        /// </summary>
        public abstract Control FilterControl { get; }

        /// <summary>
        /// Gets an query for this filter-field
        /// </summary>
        /// <param name="field">the field, from which on he query should be based</param>
        /// <returns></returns>
        protected abstract Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression GetQuery(SPField field);

        /// <summary>
        /// Returns an ID, for this filterfield
        /// </summary>
        public virtual string ControlID { get { return "FilterField_" + (Title != null ? Title.Replace(" ", "") : !string.IsNullOrEmpty(SearchField) ? SearchField : SearchFields != null && SearchFields.Count() > 0 ? SearchFields.First() : ""); } }

        /// <summary>
        /// The Title to display for the filter-webpart
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The default value to use for the filter
        /// </summary>
        public virtual object DefaultValue { get; set; }

        /// <summary>
        /// The current filter-field-value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetTypedValue<T>()
        {
            return Conversion.SafeCast<T>(Value);
        }

        /// <summary>
        /// Returns the fields, which should be filtered by this fieldfilter
        /// </summary>
        public List<SPField> Fields
        {
            get
            {
                // Computed once and cached; changing List or the search settings after the first
                // read has no effect on the result.
                if (_fields == null)
                {
                    _fields = new List<SPField>();

                    if (List != null)
                    {
                        // Only the first matching setting applies, in this order: SearchField,
                        // SearchFields, SearchFieldsOfType, SearchAllFields. If none is set, or
                        // List is null, the result is an empty list.
                        if (!string.IsNullOrEmpty(SearchField))
                        {
                            //if Searchfield set, only search this field
                            var field = List.Fields.Cast<SPField>().FirstOrDefault(fi => fi.InternalName.ToLower() == SearchField.ToLower());
                            // A field name that is not found in the list is dropped without an
                            // error, which leaves the filter with no field.
                            if (field != null) _fields.Add(field);
                        }
                        else if (SearchFields != null && SearchFields.Length > 0)
                        {
                            //if SearchFields set, search these fields
                            _fields.AddRange(List.Fields.Cast<SPField>().Where(fi => SearchFields.Select(s => s.ToLower()).Contains(fi.InternalName.ToLower())));
                        }
                        else if (SearchFieldsOfType != SPFieldType.Invalid)
                        {
                            //if SearchFieldsOfType set, search all fields of this type
                            _fields.AddRange(List.Fields.Cast<SPField>().Where(f => f.Type == SearchFieldsOfType));
                        }
                        else if (SearchAllFields)
                        {
                            // Leaves out hidden fields, attachments, computed fields, anything
                            // named in ExcludeFields (case-insensitive) and lookups that point at
                            // a calculated field. ExcludeFields must not be null when
                            // SearchAllFields is used.
                            _fields.AddRange(List.Fields.Cast<SPField>().Where(f => 
                                ! f.Hidden 
                                && f.ShowInViewForms != false
                                && f.Type != SPFieldType.Attachments
                                && f.Type != SPFieldType.Computed
                                && ! ExcludeFields.Any(ef => ef.ToLower() == f.InternalName.ToLower()) 
                                && ! IsLookupFieldCalculated(f)));
                        }
                    }
                }
                return _fields;
            }
        }

        /// <summary>
        /// True when a lookup, or a field typed "LookupPicker", points at a calculated column in
        /// its target list. This opens the lookup web, so each call is a round trip.
        /// </summary>
        private bool IsLookupFieldCalculated(SPField field)
        {
            if (field.Type != SPFieldType.Lookup && field.TypeAsString != "LookupPicker")
                return false;

            // An empty LookupWebId means the lookup list is in the current context's web, so
            // OpenWeb() without arguments is used. The using block disposes the web that is opened
            // here.
            using (SPWeb lookupWeb = (((SPFieldLookup)field).LookupWebId != Guid.Empty ? SPContext.Current.Site.OpenWeb(((SPFieldLookup)field).LookupWebId) : SPContext.Current.Site.OpenWeb()))
            {
                var list = lookupWeb.Lists[new Guid(((SPFieldLookup)field).LookupList)];
                var lookupField = list.Fields.GetFieldByInternalName(((SPFieldLookup)field).LookupField);
                if (lookupField.Type == SPFieldType.Calculated)
                    return true;
            }

            return false;
        }

        public Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression GetQuery()
        {
            this.EnsureChildControls();
            // Returns no expression when the value is empty or equals DefaultValue as a string, so
            // leaving the default selected does not filter at all.
            return !string.IsNullOrEmpty(Convert.ToString(Value)) && Convert.ToString(Value) != Convert.ToString(DefaultValue)
                ? GetQuery(Fields)
                : null;
        }

        public Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression GetQuery(string value)
        {
            // Same default check as the parameterless overload, but it tests the value passed in
            // rather than the control's own value.
            return !string.IsNullOrEmpty(Convert.ToString(value)) && Convert.ToString(value) != Convert.ToString(DefaultValue)
                ? GetQuery(Fields, value)
                : null;
        }

        private Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression GetQuery(List<SPField> fields, string value = "")
        {
            IQueryBuilderExpression result = null;
            List<IQueryBuilderExpression> exps = new List<IQueryBuilderExpression>();
            foreach (SPField field in fields)
            {
                // An empty value routes to the single-field overload that reads the control's own
                // Value.
                var exp = !string.IsNullOrEmpty(value) ? GetQuery(field, value) : GetQuery(field);
                if (exp != null) exps.Add(exp);
            }
            // Several fields are combined with OR, so an item matches if any of the fields
            // matches. With no field expressions the result is null, not an empty query.
            if (exps.Count == 1)
                result = exps.First();
            else if (exps.Count > 1)
                result = QueryBuilder.Or(exps.ToArray());

            return result;
        }

        /// <summary>
        /// Retrievs a Query for this filter, with individual handling of value (not value from field)
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public virtual Zalvetra.at.SharePoint.Utils.IQueryBuilderExpression GetQuery(SPField field, string value)
        {
            // Returns null unless overridden, so filters that don't support an explicit value add
            // no condition.
            return null;
        }

        /// <summary>
        /// The field-list on which should be filtered
        /// </summary>
        public SPList List { get; set; }

        /// <summary>
        /// Internal Name of the Field to search
        /// </summary>
        public string SearchField { get; set; }

        /// <summary>
        /// List of the internalnames of the Searchfields
        /// </summary>
        public string[] SearchFields { get; set; }

        /// <summary>
        /// Type of the fields, which should be searched for
        /// </summary>
        public SPFieldType SearchFieldsOfType { get; set; }

        /// <summary>
        /// If true, all visible, textbased fieldtypes will be included.
        /// </summary>
        public bool SearchAllFields { get; set; }

        /// <summary>
        /// Installname of the fields, that should be excludes, if SearchAllFields = true
        /// </summary>
        public string[] ExcludeFields { get; set; }


        /// <summary>
        /// gets the container of this control
        /// </summary>
        public FilterControl FilterContainer
        {
            get
            {
                if (_filtercontainer == null)
                    _filtercontainer = this.GetParent<FilterControl>();
                return _filtercontainer;
            }
        }


        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Created in OnInit so the panel ID is stable before child controls are built. The ID
            // depends on ControlID, so Title or the search settings must be set before init.
            this.FilterUpdatePanel = new UpdatePanel()
            {
                ID = "UpdatePanel" + this.ControlID,
                UpdateMode = UpdatePanelUpdateMode.Conditional
            };
        }

        protected override void CreateChildControls()
        {
            Style.Add("float", "left");

            base.CreateChildControls();

            if (!string.IsNullOrEmpty(Title))
            {
                HtmlGenericControl lt = new HtmlGenericControl()
                {
                    InnerText = Title + ": "
                };
                lt.Attributes.Add("class", "sit-filterfieldtitle");
                this.Controls.Add(lt);


            }
            if (FilterControl is WebControl)
                (FilterControl as WebControl).Attributes.Add("class", "sit-filterfield");
            else if (FilterControl is HtmlControl)
                (FilterControl as HtmlControl).Attributes.Add("class", "sit-filterfield");

            // FilterContainer must be found among the ancestors by now, or this throws. The update
            // panel is added only when the container uses partial rendering.
            if (FilterContainer.EnablePartialRendering)
            {
                FilterUpdatePanel.ContentTemplateContainer.Controls.Add(FilterControl);
                this.Controls.Add(FilterUpdatePanel);
            }
            else
                this.Controls.Add(FilterControl);
        }
        


        protected T GetParent<T>() where T : WebControl
        {
            return this.GetParent<T>(this);
        }
        private T GetParent<T>(Control c) where T : WebControl
        {
            if (c.Parent == null)
                return null;

            // Matches T itself or any subclass; the walk goes up through parents until one matches
            // or the root is reached.
            if (c.Parent.GetType() == typeof(T) || c.Parent.GetType().IsSubclassOf(typeof(T)))
                return c.Parent as T;
            else
                return this.GetParent<T>(c.Parent);
        }

    }
}
