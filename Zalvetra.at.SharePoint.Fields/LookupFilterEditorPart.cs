/*
 * Provides the settings editor for a LookupFilter web part, with cascading selectors for the web,
 * the list, that list's fields and content types, and the search scope. All selectors are built
 * once inside an UpdatePanel. Changing the web posts back and refills the list dropdown, and
 * changing the list refills the field and content-type controls, all through
 * LookupEditorDataCollector. SyncChanges loads the web part's stored settings into the controls in
 * that same cascading order. ApplyChanges writes the selections back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Zalvetra.at.SharePoint.Fields
{
    /// <summary>
    /// Every control is exposed through a protected property so derived editors can reach or
    /// replace it, but only CreateChildControls assigns them here.
    /// </summary>
    public class LookupFilterEditorPart : EditorPart
    {
        /// <summary>
        /// Holds the web choice, whose selected value ApplyChanges parses as a Guid.
        /// </summary>
        private DropDownList	_webs;
        protected DropDownList Webs {
            get { return _webs; }
            set { _webs = value; }
        }
        private DropDownList	_lists;
        protected DropDownList Lists {
            get { return _lists; }
            set { _lists = value; }
        }
        private DropDownList	_mainDisplayField;
        protected DropDownList MainDisplayField {
            get { return _mainDisplayField; }
            set { _mainDisplayField = value; }
        }

        /// <summary>
        /// The three checkbox lists are stored as arrays of the values of their checked items, not
        /// as a single selection.
        /// </summary>
        private CheckBoxList	_additionalSearchColumns;
        protected CheckBoxList AdditionalSearchColumns {
            get { return _additionalSearchColumns; }
            set { _additionalSearchColumns = value; }
        }
        private CheckBoxList	_additionalDisplayColumns;
        protected CheckBoxList AdditionalDisplayColumns {
            get { return _additionalDisplayColumns; }
            set { _additionalDisplayColumns = value; }
        }
        private CheckBoxList	_contentTypes;
        protected CheckBoxList ContentTypes {
            get { return _contentTypes; }
            set { _contentTypes = value; }
        }
        private CheckBox		_allowShowAll;
        protected CheckBox AllowShowAll {
            get { return _allowShowAll; }
            set { _allowShowAll = value; }
        }

        private DropDownList	_searchScope;
        protected DropDownList SearchScope {
            get { return _searchScope; }
            set { _searchScope = value; }
        }

        /// <summary>
        /// Create the child controls that will be used to control all configuration settings
        /// </summary>
        protected override void CreateChildControls()
        {
            // Webs and Lists post back on change so their handlers can refill the dependent
            // controls; each ID is prefixed with the part's own ID so two editors on a page do not
            // collide.
            Webs = new DropDownList{ CssClass="UserInput", ID = this.ID + "Webs", AutoPostBack = true } ;
            Webs.SelectedIndexChanged += new EventHandler(Webs_SelectedIndexChanged);
            Lists = new DropDownList { CssClass = "UserInput", ID = this.ID + "Lists", AutoPostBack = true };
            Lists.SelectedIndexChanged += new EventHandler(Lists_SelectedIndexChanged);
            MainDisplayField = new DropDownList { CssClass = "UserInput", ID = this.ID + "MainDisplayField" };
            AdditionalDisplayColumns = new CheckBoxList { CssClass = "UserInput", ID = this.ID + "AdditionalDisplayColumns" };
            AdditionalSearchColumns = new CheckBoxList { CssClass = "UserInput", ID = this.ID + "AdditionalSearchColumns" };
            ContentTypes = new CheckBoxList {CssClass = "UserInput", ID = this.ID + "ContentTypes"};
            AllowShowAll = new CheckBox {CssClass = "UserInput", ID = this.ID + "AllowShowAll"};
            SearchScope = new DropDownList {CssClass = "UserInput", ID = this.ID + "SearchScope"};
            // Only the search scopes and webs are filled here; Lists, MainDisplayField and the
            // checkbox lists stay empty until a web or list is chosen or SyncChanges runs.
            LookupEditorDataCollector.FillSearchScope(SearchScope);
            LookupEditorDataCollector.FillWebsList(Webs);

            // The UpdatePanel lets the Webs and Lists postbacks refresh only this block. The
            // literals form a one-column table in which each literal closes the previous section
            // and opens the next one, so sections must be added in matched pairs.
            UpdatePanel updatePanel = new UpdatePanel { ID = this.ID + "UpdatePanel" };
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("<table cellspacing=\"0\" border=\"0\" style=\"border-width:0px;width:100%; border-collapse:collapse;\"><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.Web)));
            updatePanel.ContentTemplateContainer.Controls.Add(Webs);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.List)));
            updatePanel.ContentTemplateContainer.Controls.Add(Lists);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.MainDisplayField)));
            updatePanel.ContentTemplateContainer.Controls.Add(MainDisplayField);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalDisplayFields)));
            updatePanel.ContentTemplateContainer.Controls.Add(AdditionalDisplayColumns);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.AdditionalSearchFields)));
            updatePanel.ContentTemplateContainer.Controls.Add(AdditionalSearchColumns);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.LimitContentTypes)));
            updatePanel.ContentTemplateContainer.Controls.Add(ContentTypes);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.AllowShowAll)));
            updatePanel.ContentTemplateContainer.Controls.Add(AllowShowAll);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr><tr><td><div class=\"UserSectionHead\">"));
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl(string.Format("{0}:<br/>", Resources.Zalvetra_at_SharePoint_LookupPicker.SearchScope)));
            updatePanel.ContentTemplateContainer.Controls.Add(SearchScope);
            updatePanel.ContentTemplateContainer.Controls.Add(new LiteralControl("</div></td></tr><tr><td><div style=\"width:100%\" class=\"UserDottedLine\"></div></td></tr></table>"));

            Controls.Add(updatePanel);
            base.CreateChildControls();
        }

        private void Lists_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passes both selected values because the list ID is resolved within the selected web;
            // the search columns come before the display columns in this argument order.
            LookupEditorDataCollector.FillWithList(MainDisplayField,
                                             AdditionalSearchColumns,
                                             AdditionalDisplayColumns,
                                             ContentTypes, 
                                             Webs.SelectedValue, 
                                             Lists.SelectedValue);
        }

        private void Webs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refills only Lists; the field and content-type controls are refilled by
            // Lists_SelectedIndexChanged.
            LookupEditorDataCollector.FillListsList(Lists, Webs.SelectedValue);
        }

        #region Overrides of WebPartEditor

        /// <summary>
        /// Copy the contents of the edit control to the associated web part
        /// </summary>
        /// <returns></returns>
        public override bool ApplyChanges()
        {
            // The cast throws InvalidCastException if the edited part is not a LookupFilter.
            WebParts.LookupFilter.LookupFilter filter = (WebParts.LookupFilter.LookupFilter) WebPartToEdit;
            // If no web or list is selected, SelectedValue is the empty string and the Guid
            // constructor throws FormatException.
            filter.WebID = new System.Guid(Webs.SelectedValue);
            filter.ListID = new Guid(Lists.SelectedValue);
            filter.LookupField = MainDisplayField.SelectedValue;
            // Keeps the values of checked items in item order; for items A, B and C with A and C
            // checked the result is {"A", "C"}, and with none checked it is an empty array rather
            // than null.
            filter.AdditionalDisplayFields = AdditionalDisplayColumns.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            filter.AdditionalSearchFields = AdditionalSearchColumns.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            filter.AllowShowAll = AllowShowAll.Checked;
            filter.ContentTypes = ContentTypes.Items.Cast<ListItem>().Where(li => li.Selected).Select(li => li.Value).ToArray();
            filter.SearchScope = SearchScope.SelectedValue;
            // Always reports success; no input is validated beyond the Guid parsing above.
            return true;
        }

        /// <summary>
        /// Copy the settings in the web part to the editor control
        /// </summary>
        public override void SyncChanges()
        {
            // SyncChanges can be called before the controls exist, so they are created first to
            // avoid null references.
            EnsureChildControls();
            WebParts.LookupFilter.LookupFilter filter = (WebParts.LookupFilter.LookupFilter)this.WebPartToEdit;
            // Assigning a SelectedValue that is not among the items makes the DropDownList throw
            // ArgumentOutOfRangeException, so the stored web must still be listed by FillWebsList.
            Webs.SelectedValue = filter.WebID.ToString();
            // The order matters: lists must be loaded for the web before a list can be selected,
            // and fields for the list before a field can be selected; a different order would try
            // to select values not yet present.
            LookupEditorDataCollector.FillListsList(Lists, Webs.SelectedValue);
            Lists.SelectedValue = filter.ListID.ToString();
            LookupEditorDataCollector.FillWithList(MainDisplayField, AdditionalSearchColumns, AdditionalDisplayColumns, ContentTypes, Webs.SelectedValue, Lists.SelectedValue);
            MainDisplayField.SelectedValue = filter.LookupField;

            // Stored arrays may be null when the part was never configured, so each one is checked
            // first; matching items are only checked, never unchecked.
            if (filter.AdditionalDisplayFields != null)
            {
                foreach (ListItem li in AdditionalDisplayColumns.Items)
                {
                    // Contains on the array is an exact, case-sensitive string match against the
                    // item value.
                    if (filter.AdditionalDisplayFields.Contains(li.Value))
                        li.Selected = true;
                }
            }
            if (filter.AdditionalSearchFields != null)
            {
                foreach (ListItem li in AdditionalSearchColumns.Items)
                {
                    if (filter.AdditionalSearchFields.Contains(li.Value))
                        li.Selected = true;
                }
            }
            AllowShowAll.Checked = filter.AllowShowAll;
            if (filter.ContentTypes != null)
            {
                foreach (ListItem li in ContentTypes.Items)
                {
                    if (filter.ContentTypes.Contains(li.Value))
                        li.Selected = true;
                }
            }
            // Like the other dropdowns, this throws if the stored scope is not one of the values
            // added by FillSearchScope.
            SearchScope.SelectedValue = filter.SearchScope;
        }
        #endregion
    }
}
