/*
 * A text box filter that turns the user's search text into a SharePoint query expression. OnInit
 * sets up the text box with client-side focus, blur and default-value attributes, and
 * CreateChildControls then puts either the posted text or the default back into it. Value reads
 * the posted entry once and caches it. GetQuery turns the typed value into a single Contains
 * expression, or with wildcard search into an AND of one Contains per term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Zalvetra.at.SharePoint.Utils;
using Microsoft.SharePoint;
using System.Web.UI;

namespace zalvetra.at.FilterWebpart.FilterFields
{
    public class FilterTextField : FilterField
    {
        /// <summary>
        /// Placeholder text, also passed to the browser in the text box's defaultValue attribute.
        /// </summary>
        private string _defaultValue = "Suchbegriff eingeben";
        /// <summary>
        /// Caches the search text; null means it has not been read from the request or set yet.
        /// </summary>
        private object _value = null;
        private bool _supportWildCardSearch = false;

        /// <summary>
        /// Wilcard Search
        /// Falls auf true gesetzt wird, können Wilcard Suchabfragen verwendet werden: Die Suchbegriffe werden durch das "*" getrennt.
        /// Es werden alle Treffer angezeigt, die die Suchbegriffe unabhängig der Reihenfolge enthalten.
        /// Also Bsp.: Suchwert=*A*B* Ergibt die Tremffer die das "A" und "B" enthalten (beide müssen enthalten sein!)
        /// Die Reihenfolge spielt dabei keine Rolle. Hier würde beispielsweise ein "BAB" für das Suchwort "A" angezeigt werden!
        /// </summary>
        public bool SupportWildCardSearch
        {
            get { return _supportWildCardSearch; }
            set { _supportWildCardSearch = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            tb.ID = "FilterTextField";
            tb.Width = System.Web.UI.WebControls.Unit.Pixel(300);
            tb.Attributes.Add("onfocus", "SearchFocus(this);");
            tb.Attributes.Add("onblur", "SearchBlur(this);");
            tb.Attributes.Add("defaultValue", Convert.ToString(DefaultValue));
            // The change postback is only wired when the container uses partial rendering.
            if (FilterContainer != null && FilterContainer.EnablePartialRendering)
                tb.Attributes.Add("onchange", "javascript:doPostBackSearch('" + ControlID + "'); return false;");
        }

        protected TextBox tb = new TextBox();
        public override object DefaultValue
        {
            get
            {
                return _defaultValue;
            }

            set
            {
                _defaultValue = Convert.ToString(value);
            }
        }

        public override object Value
        {
            get
            {
                if (_value == null)
                {
                    if (this.Page != null && Page.IsPostBack)
                    {
                        // Reads the raw form entry posted under the text box's UniqueID.
                        _value = Context.Request.Form[tb.UniqueID];
                    }
                    // A missing or empty posted entry falls back to the text box's current text,
                    // which is then cached too.
                    if (string.IsNullOrEmpty(Convert.ToString(_value))) _value = tb.Text;
                }
                return _value;
            }
            set
            {
                _value = value;
                // Child controls are built before the text is assigned, so their creation cannot
                // overwrite the text afterwards.
                EnsureChildControls();
                tb.Text = Convert.ToString(value);
            }
        }

        public string TypedValue
        {
            get
            {
                return GetTypedValue<string>();
            }
        }

        public override System.Web.UI.Control FilterControl
        {
            get
            {
                return tb;
            }
        }

        protected override IQueryBuilderExpression GetQuery(SPField field)
        {
            return GetQuery(field, TypedValue);
        }

        public override IQueryBuilderExpression GetQuery(SPField field, string value)
        {
            IQueryBuilderExpression query = null;

            if (SupportWildCardSearch)
            {
                var subqueries = new List<IQueryBuilderExpression>();

                // For example "*A*B*" splits into "", "A", "B" and "". The empty parts are
                // dropped, which leaves two Contains terms joined by And.
                foreach (string keyword in value.Split('*'))
                {
                    if (!string.IsNullOrEmpty(keyword))
                        subqueries.Add(QueryBuilder.Contains(field.InternalName, keyword));
                }

                // One term gives a plain Contains. A value made only of asterisks, or an empty
                // value, leaves the query null.
                if (subqueries.Count == 1)
                    query = subqueries.First();
                else if (subqueries.Count > 1)
                    query = QueryBuilder.And(subqueries.ToArray());
            }
            else
            {
                // Without wildcard support the whole value, asterisks included, is a single
                // Contains term.
                query = QueryBuilder.Contains(field.InternalName, value);
            }
            return query;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (this.Page != null && this.Page.IsPostBack)
            {
                // On postback, a non-empty submitted value is shown again in the text box.
                if(!string.IsNullOrEmpty(Convert.ToString(Value)))
                    tb.Text = Convert.ToString(Value);
            }
            // On the first load or on a reset, the default replaces any restored text.
            if (!this.Page.IsPostBack || FilterContainer.Event == zalvetra.at.FilterWebpart.FilterControl.EventEnum.Reset)
                 tb.Text = Convert.ToString(DefaultValue);  
        }
    }
}
