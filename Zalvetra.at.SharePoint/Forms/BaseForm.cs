/*
 * Base user control for SharePoint list forms. On load it shows the two save buttons except in
 * display mode, labels them, and routes both buttons' events to one set of virtual hooks. Before
 * an update it checks that the value of UniqueField is not already used by another item. On the
 * first render of a new-item form opened from another list, it preselects the lookup that points
 * to that list. Generic helpers search the control tree down or up by type.
 */
namespace Zalvetra.at.SharePoint.Forms
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using Extensions;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Resources;
  using Zalvetra.at.Core.Utils;
  using Zalvetra.at.SharePoint.Controls;
  using Zalvetra.at.SharePoint.Repositories;
  using Zalvetra.at.SharePoint.Security;
  using Zalvetra.at.SharePoint.Utils;
  using Literals = Zalvetra.at.SharePoint.Resources.Zalvetra_SharePoint;
  using QueryBuilder = Zalvetra.at.SharePoint.Utils.QueryBuilder;
  public class BaseForm : UserControl
  {
    /// <summary>
    /// These stay null until assigned; OnLoad, FormMode and AllowRedirection dereference them, so
    /// they must be set before load.
    /// </summary>
    protected SaveButtonEx UpperSaveButton = null;
    protected SaveButtonEx LowerSaveButton = null;
    protected ListFieldIteratorEx ListFieldIterator = null;
    protected Panel PanelInformationBar = null;

    private string _uniqueField;

    protected string UniqueField
    {
      get { return _uniqueField; }
      set { _uniqueField = value; }
    }

    protected SPControlMode FormMode
    {
      get
      {
        return ListFieldIterator.ControlMode;
      }
    }

    protected bool AllowRedirection
    {
      get
      {
        // Reads the upper button only; the setter keeps both buttons in step.
        return UpperSaveButton.AllowRedirection;
      }
      set
      {
        UpperSaveButton.AllowRedirection = value;
        LowerSaveButton.AllowRedirection = value;
      }
    }

    #region Overrides of Control

    protected override void OnLoad(EventArgs e)
    {
      // Resource strings are read in culture 1033 whatever the request's culture is.
      Literals.Culture = CultureInfo.GetCultureInfo(1033);

      Literals.ResourceManager.GetResourceSet(Literals.Culture, false, false);

      base.OnLoad(e);

      this.UpperSaveButton.Visible = (this.FormMode != SPControlMode.Display);
      this.LowerSaveButton.Visible = (this.FormMode != SPControlMode.Display);
      this.UpperSaveButton.Text = Literals.SaveButtonText;
      this.LowerSaveButton.Text = Literals.SaveButtonText;

      // Both buttons share the same handlers, so a subclass overrides each hook once; OnLoad runs
      // on every request, so the handlers are attached again on each postback.
      this.UpperSaveButton.OnBeforeUpdating += new EventHandler(UpperSaveButton_OnBeforeUpdating);
      this.LowerSaveButton.OnBeforeUpdating += new EventHandler(UpperSaveButton_OnBeforeUpdating);

      this.UpperSaveButton.OnValidSave += new EventHandler(UpperSaveButton_OnValidSave);
      this.LowerSaveButton.OnValidSave += new EventHandler(UpperSaveButton_OnValidSave);

      this.UpperSaveButton.OnInValidSave += new EventHandler(UpperSaveButton_OnInValidSave);
      this.LowerSaveButton.OnInValidSave += new EventHandler(UpperSaveButton_OnInValidSave);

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
      OnBeforUpdating();
    }

    protected virtual void OnValidSave()
    { }

    protected virtual void OnInvalidSave()
    { }

    /// <summary>
    /// An override that skips the base call loses both the uniqueness check and Page.Validate.
    /// </summary>
    protected virtual void OnBeforUpdating()
    {
      AdditionalValidation();

    }

    protected override void OnPreRender(EventArgs e)
    {
      base.OnPreRender(e);

      // When a new item's form opens (not on its postbacks) from another list, the "Source" URL is
      // used to pick that list's lookup and preselect the item named by its SelectedID parameter.
      if (!Page.IsPostBack && SPContext.Current.FormContext.FormMode == SPControlMode.New && Page.Request.QueryString.AllKeys.Contains("Source"))
      {
        SPList sourceList = null;
        // A Source that is no list's URL (e.g. "/" or a page) leaves sourceList null.
        try { sourceList = SPContext.Current.Web.GetList(Page.Request.QueryString["Source"]); } catch (System.IO.FileNotFoundException) { }
        if(sourceList != null && sourceList.ID != SPContext.Current.List.ID )
        {
            // User fields and lookups to their own list name no list id ("UserInfo", "Self"), so
            // they never match.
            var lookups = SPContext.Current.List.Fields.OfType<SPFieldLookup>().Where(f => !string.IsNullOrEmpty(f.LookupList) && Guid.TryParse(f.LookupList, out var lookupListId) && lookupListId == sourceList.ID);
            // When several lookups point to the source list, only the first one is filled.
            var lookup = lookups.Count() > 0 ? lookups.First() : null;
            if (lookup != null)
            {
              int selectedId = 0;
              // For a Source of "/Lists/P/AllItems.aspx?SelectedID=17" this gives 17; a missing or
              // non-numeric SelectedID leaves the lookup unset.
              if (Int32.TryParse(System.Text.RegularExpressions.Regex.Match(Page.Request.QueryString["Source"], @"[\?|\&]SelectedID=(?<value>[^\?=\&\#]*)").Groups["value"].Value, out selectedId))
              {
                var lookupControl = this.ListFieldIterator.GetFieldControl(lookup.InternalName);
                if (lookupControl != null)
                {
                  // Only the ID matters here, since the lookup's display text is left empty;
                  // UpdateFieldValueInItem copies the value into the form's item.
                  lookupControl.Value = new SPFieldLookupValue(selectedId, "");
                  lookupControl.UpdateFieldValueInItem();
                }
              }
            }
        }
      }
    }

    protected virtual void AdditionalValidation()
    {
        // An empty UniqueField counts as unique, so a field is only marked invalid when a name is
        // set and a duplicate exists.
        if (!IsFieldUnique(UniqueField))
        {
            var fieldControl = ListFieldIterator.GetFieldControl(UniqueField);

            fieldControl.IsValid = false;
            fieldControl.ErrorMessage = Literals.ErrorNotUnique;
        }

        Page.Validate();
    }

    protected virtual bool IsFieldUnique(string internalName)
    {
        if (string.IsNullOrEmpty(internalName))
        {
            return true;
        }

        // Matches rows whose field text equals this item's value and leaves out the item's own row
        // once it is saved (ID > 0). For example, editing item 5 queries value = X and ID ≠ 5,
        // while a new item has ID 0 and gets no second condition.
        var query = QueryBuilder.Where(new SPQuery(),
                      QueryBuilder.And(QueryBuilder.Eq(internalName,
                        Convert.ToString(ListFieldIterator.ListItem[internalName])),
                        ListFieldIterator.ListItem.ID > 0 ? QueryBuilder.Neq("ID", ListFieldIterator.ListItem.ID) : null));
        // One row is enough to prove a duplicate.
        query.RowLimit = 1;

        var result = true;
        // The list is reopened by ID on the web that RunWithElevatedPrivileges passes in, and
        // result is set from inside the callback.
        Permissions.RunWithElevatedPrivileges(SPContext.Current.Web, (pWeb, pItem) =>
        {
          result = pWeb.Lists[ListFieldIterator.List.ID].GetItems(query).Count == 0;
        });
        return result;
    }
    #endregion
    #region FindControl

    /// <summary>
    /// Depth-first search that returns the first control whose type has the full name of T or
    /// derives from T; interfaces that T names don't match. Returns default(T) when nothing is
    /// found.
    /// </summary>
    public T FindControl<T>(Control parentControl)
    {
      T result = default(T);
      foreach (var childControl in parentControl.Controls)
      {
        if (childControl.GetType().FullName == typeof(T).FullName || childControl.GetType().IsSubclassOf(typeof(T)))
          return (T)childControl;
        if ((childControl as Control).HasControls())
          result = this.FindControl<T>(childControl as Control);
        if (result != null)
          return result;
      }
      return result;
    }
    #endregion

    #region FindParent

    /// <summary>
    /// Walks up from the control itself through Parent; only an exact type name match counts, not a
    /// subclass. Returns null once it passes the root.
    /// </summary>
    public T FindParent<T>(Control control) where T : Control
    {
      Control current = control;
      while (current != null)
      {
        if (current.GetType().FullName == typeof(T).FullName)
          return (T)current;
        current = current.Parent;
      }
      return default(T);
    }
    #endregion
  }
}
