using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Globalization;
using zalvetra.at.sp.Tools;
using zalvetra.at.sp.Fields;
using System.Text.RegularExpressions;
using System.Data;
using zalvetra.at.sp.Security;

namespace zalvetra.at.sp.Controls.Forms
{
    /// <summary>
    /// An base class for displaying/editing SharePoint-lists items.
    /// </summary>
    public class BaseForm : System.Web.UI.UserControl
    {
        protected SaveButtonEx UpperSaveButton;
        protected SaveButtonEx LowerSaveButton;
        protected ListFieldIteratorEx ListFieldIterator;
        protected System.Web.UI.WebControls.Panel PanelInformationBar;

        /// <summary>
        /// Internal name of the field that should be unique in the current list.
        /// null means no fields are checked for unique values
        /// </summary>
        protected string UniqueField { get; set; }

        /// <summary>
        /// Gets the current form mode.
        /// </summary>
        protected SPControlMode FormMode
        {
            get
            {
                return ListFieldIterator.ControlMode;
            }
        }

        /// <summary>
        /// Gets or sets a value whether to redirect after saving
        /// </summary>
        protected bool AllowRedirection
        {
            get
            {
                return UpperSaveButton.AllowRedirection;
            }
            set
            {
                UpperSaveButton.AllowRedirection = value;
                LowerSaveButton.AllowRedirection = value;
            }
        }

        /// <summary>
        /// Page.Load Pipeline event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            // The resource culture is pinned to LCID 1033, so button text and error messages come
            // from that resource set whatever the user's language is.
            Resources.Culture = CultureInfo.GetCultureInfo(1033);
            Resources.ResourceManager.GetResourceSet(Resources.Culture, false, false);

            base.OnLoad(e);

            // Save buttons are hidden in display mode, so their save events can only fire in new
            // or edit mode.
            UpperSaveButton.Visible = FormMode != SPControlMode.Display;
            LowerSaveButton.Visible = FormMode != SPControlMode.Display;

            UpperSaveButton.Text = Resources.SaveButtonText;
            LowerSaveButton.Text = Resources.SaveButtonText;

            // Validation before Save
            UpperSaveButton.OnBeforeUpdating += new EventHandler(UpperSaveButton_OnBeforeUpdating);
            // Both buttons share one set of handlers, so validation and save hooks run the same
            // way whichever button is clicked.
            LowerSaveButton.OnBeforeUpdating += new EventHandler(UpperSaveButton_OnBeforeUpdating);

            UpperSaveButton.OnValidSave += new EventHandler(UpperSaveButton_OnValidSave);
            LowerSaveButton.OnValidSave += new EventHandler(UpperSaveButton_OnValidSave);

            UpperSaveButton.OnInValidSave += new EventHandler(UpperSaveButton_OnInValidSave);
            LowerSaveButton.OnInValidSave += new EventHandler(UpperSaveButton_OnInValidSave);
        }

        private void UpperSaveButton_OnInValidSave(object sender, EventArgs e)
        {
            OnInvalidSave();
        }

        private void UpperSaveButton_OnValidSave(object sender, EventArgs e)
        {
            OnValidSave();
        }

        private void UpperSaveButton_OnBeforeUpdating(object sender, EventArgs e)
        {
            // Subclasses that override OnBeforUpdating must call the base method, or the
            // uniqueness check and Page.Validate are skipped.
            OnBeforUpdating();
        }

        /// <summary>
        /// Raises the valid save event.
        /// </summary>
        protected virtual void OnValidSave()
        {
        }

        /// <summary>
        /// Raises the invalid save event.
        /// </summary>
        protected virtual void OnInvalidSave()
        {
        }

        /// <summary>
        /// Raises the OnBeforUpdating event.
        /// </summary>
        protected virtual void OnBeforUpdating()
        {
            AdditionalValidation();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Prefill applies only when a new item's form opens (not on its postbacks) with a Source
            // parameter, that is, when the user came from another list's page.
            if (!Page.IsPostBack && SPContext.Current.FormContext.FormMode == SPControlMode.New
                && Page.Request.QueryString.AllKeys.Contains("Source"))
            {
                SPList sourceList = null;
                // The list is looked up without the Source's query string; a Source that is no
                // list's URL (e.g. "/" or a page) leaves sourceList null.
                try { sourceList = SPContext.Current.Web.GetList(Page.Request.QueryString["Source"].Split('?')[0]); } catch (System.IO.FileNotFoundException) { }
                // A lookup pointing back to the same list is never prefilled.
                if (sourceList != null && sourceList.ID != SPContext.Current.List.ID)
                {
                    // LookupList holds a list GUID string; both sides are lowercased because GUID
                    // text may differ in case.
                    IEnumerable<SPFieldLookup> lookupFields = SPContext.Current.List.Fields.OfType<SPFieldLookup>()
                        .Where(f => f.LookupList.ToLower() == sourceList.ID.ToString().ToLower());
                    // When several lookups target the source list, only the first one found is
                    // prefilled.
                    SPFieldLookup lookupField = lookupFields.Count() > 0 ? lookupFields.First() : null;
                    if (lookupField != null)
                    {
                        int selectedID = 0;
                        // SelectedID is read from the query string inside the Source URL. If it is
                        // missing or not an integer, TryParse fails and nothing is prefilled.
                        if (int.TryParse(Regex.Match(Page.Request.QueryString["Source"], @"[\?|\&]SelectedID=(?<value>[^\?=\&\#]*)").Groups["value"].Value, out selectedID))
                        {
                            BaseFieldControl control = ListFieldIterator.GetFieldControl(lookupField.InternalName);
                            if (control != null)
                            {
                                // Only the lookup ID is set; the display text stays empty.
                                control.Value = new SPFieldLookupValue(selectedID, "");
                                // Writes the value into the list item as well, so it is not held
                                // only in the control.
                                control.UpdateFieldValueInItem();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does additional custom validation. This methods compares the UniqueValue with all Items in this list.
        /// </summary>
        protected virtual void AdditionalValidation()
        {
            // When UniqueField is null or empty, IsFieldUnique returns true, so no control is
            // looked up.
            if (!IsFieldUnique(UniqueField))
            {
                BaseFieldControl control = ListFieldIterator.GetFieldControl(UniqueField);
                control.IsValid = false;
                control.ErrorMessage = Resources.ErrorNotUnique;
            }

            // Page.Validate runs after the control is flagged, so the not-unique error is part of
            // the page result.
            Page.Validate();
        }

        /// <summary>
        /// Checks if the current value of a field is unique in the items of this list.
        /// </summary>
        /// <param name="internalName">Internal name of the field.</param>
        /// <returns>True if the value is not yet used by another item in the list.</returns>
        protected virtual bool IsFieldUnique(string internalName)
        {
            // Null or empty means no uniqueness rule is configured, so any value passes.
            if (String.IsNullOrEmpty(internalName)) return true;

            // generate SPQuery
            IQueryBuilderExpression neqExpr = null;
            // A new item has ID 0, so there is nothing to exclude. For an existing item its own
            // row is excluded; otherwise it would always collide with itself.
            if (ListFieldIterator.ListItem.ID > 0)
            {
                neqExpr = QueryBuilder.Neq("ID", ListFieldIterator.ListItem.ID);
            }
            // The query uses the UniqueField property, not internalName, so callers that pass a
            // different name still query UniqueField.
            SPQuery query = new SPQuery().Where(QueryBuilder.And(
                QueryBuilder.Eq(UniqueField, Convert.ToString(ListFieldIterator.ListItem[UniqueField])),
                neqExpr));
            // One matching row is enough to prove the value is a duplicate.
            query.RowLimit = 1;

            bool result = true;

            // Runs elevated so items the current user cannot read still count as duplicates.
            Permissions.RunWithElevatedPrivileges(SPContext.Current.Web, (pWeb, pItem) => 
            {
                result = pWeb.Lists[ListFieldIterator.List.ID]
                    .GetItems(query)
                    .Count == 0;
            });

            return result;
        }

        /// <summary>
        /// Finds a Control specified by its type recursively.
        /// </summary>
        /// <typeparam name="T">Type to find.</typeparam>
        /// <param name="parentControl">Control whose children are searched.</param>
        /// <returns>Control found of the given type.</returns>
        public T FindControl<T>(Control parentControl)
        {
            // Returns default(T), which is null for reference types, when no match is found at any
            // depth.
            T control = default(T);

            // search immediate children
            foreach (var childControl in parentControl.Controls)
            {
                // Matches the exact type or a subclass. Interface implementations do not match,
                // and the first hit in depth-first order wins.
                if (childControl.GetType().FullName == typeof(T).FullName
                    || childControl.GetType().IsSubclassOf(typeof(T)))
                {
                    return (T)childControl;
                }

                // only recurse further if control still not found and the current
                // child control has children to search
                if ((childControl as Control).HasControls())
                {
                    control = FindControl<T>(childControl as Control);
                }

                if (control != null) return control;
            }

            return control;
        }

        /// <summary>
        /// Finds the parent of aspecific type.
        /// </summary>
        /// <typeparam name="T">Parent type to search.</typeparam>
        /// <param name="control">Control to start search.</param>
        /// <returns>Parent form the control.</returns>
        public T FindParent<T>(Control control) where T : Control
        {
            while (control != null)
            {
                // Only the exact type matches here; subclasses of T are skipped, unlike
                // FindControl.
                if (control.GetType().FullName == typeof(T).FullName)
                    return (T)control;
                control = control.Parent;
            }

            return default(T);
        }
        
        /// <summary>
        /// Displayes a Message on the Page with default image and style
        /// </summary>
        /// <param name="type">Type of the informate</param>
        /// <param name="message">Message to display</param>
        public virtual void AddInformationBar(InformationBar.InformationBarType type, string message)
        {
            // Forms without an information panel drop the message silently.
            if (PanelInformationBar != null)
            {
                PanelInformationBar.Controls.Add(new InformationBar()
                {
                    Text = message,
                    Type = type,
                });
            }
        }
    }
}
