/*
 * Edits the settings of a LookupPickerField on a field page. On first load, InitializeWithField
 * fills a drop-down with every web of the current site collection and selects the field's lookup
 * web, or the current web. It then lists that web's visible lists, and when the field already
 * points to one of them, fills the column, search-column, display-column and content-type choices
 * and preselects the saved values. On postback, changing the web or the list clears the dependent
 * controls and refills them from the new choice. OnSaveChange copies the control values back onto
 * the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using zalvetra.at.sp.Fields;
using Microsoft.SharePoint.WebControls;


namespace zalvetra.at.sp.Controls
{
    public class LookupPickerFieldEditor : System.Web.UI.UserControl, IFieldEditor
    {
		/// <summary>
		/// Null when the field given to InitializeWithField is not a LookupPickerField. In that
		/// case the current web is selected and no list is preselected.
		/// </summary>
		private LookupPickerField _lookupPickerField;
		
		protected DropDownList WebField;
		protected DropDownList ListField;
		protected DropDownList MainDisplayColumnField;
		protected CheckBoxList AdditionalSearchColumnsField;
		protected CheckBoxList AdditionalDisplayColumnsField;
		protected CheckBoxList ContentTypes;
		protected CheckBox AllowMultiValue;
		protected CheckBox AllowShowAll;
        protected DropDownList SearchScope;
		protected CheckBox NewLink;
		protected TextBox NewLinkText;
		

        /// <summary>
        /// Always false, so the editor is not displayed as a new section.
        /// </summary>
        public bool DisplayAsNewSection
        {
            get
            {
                return false;
            }
        }

        public void InitializeWithField(SPField field)
        {
			_lookupPickerField = field as LookupPickerField;

			// Returning on postback keeps the user's choices, and the lists rebuilt by the
			// selection-changed handlers, from being overwritten by the saved values.
			if (this.Page.IsPostBack)
				return;

			FillWebDropDown();

			ListItem selectedWeb = null;
			if (_lookupPickerField != null)
			{
				// Matches on the Guid string form that FillWebDropDown uses as item values.
				selectedWeb = WebField.Items.FindByValue(_lookupPickerField.LookupWebId.ToString());
				
			}

			// Falls back to the current web when there is no field or its saved web is not in the
			// site collection.
			if(selectedWeb == null)
				selectedWeb = WebField.Items.FindByValue(SPContext.Current.Web.ID.ToString());

			selectedWeb.Selected = true;
			
			// The list drop-down depends on the chosen web, so it is filled only after the web is
			// selected.
			FillListDropDown(selectedWeb.Value);

			ListItem selectedList = null;
			if (_lookupPickerField != null && _lookupPickerField.LookupList != null)
			{
				selectedList = ListField.Items.FindByValue(_lookupPickerField.LookupList);
			}
			
			// With no matching list, for example a new field, the column and content-type controls
			// stay empty.
			if (selectedList != null)
			{
				selectedList.Selected = true;

				Guid webId = new Guid(selectedWeb.Value);
				Guid listId = new Guid(selectedList.Value);

				// OpenWeb returns a new SPWeb, and the using block disposes it once the controls
				// are filled.
				using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
				{
					SPList spList = web.Lists[listId];

					// The choices must be filled before preselection, because FindByValue below
					// can only select items that already exist.
					FillMainDisplayColumnList(spList);
					FillAdditionalDisplayColumnsList(spList);

					FillContentTypes(spList);

					string lookupField = _lookupPickerField.LookupField;
					string[] addSearch = _lookupPickerField.AdditionalSearchFields;
					string[] addDisp = _lookupPickerField.AdditionalDisplayFields;



					// A saved internal name that GetDisplayColumns no longer offers is skipped
					// without selecting anything.
					ListItem item = MainDisplayColumnField.Items.FindByValue(lookupField);
					if (item != null)
						item.Selected = true;



					if (addSearch != null && addSearch.Length > 0)
					{
						foreach (string value in addSearch)
						{
							ListItem li = AdditionalSearchColumnsField.Items.FindByValue(value);
							if (li != null)
								li.Selected = true;
						}
					}
					if (addDisp != null && addDisp.Length > 0)
					{
						foreach (string value in addDisp)
						{
							ListItem li = AdditionalDisplayColumnsField.Items.FindByValue(value);
							if (li != null)
								li.Selected = true;
						}
					}

					SPContentType[] types = LookupPickerData.GetContentTypes(spList, _lookupPickerField.ContentTypes);
					if (types != null && types.Length > 0)
					{
						foreach (SPContentType type in types)
						{
							// Content types are matched by their id string, the same form
							// FillContentTypes uses as item values.
							ListItem li = ContentTypes.Items.FindByValue(type.Id.ToString());
							if (li != null)
								li.Selected = true;
						}
					}

					AllowMultiValue.Checked = _lookupPickerField != null? _lookupPickerField.AllowMultipleValues:false;

					AllowShowAll.Checked = _lookupPickerField != null ? _lookupPickerField.AllowShowAll : false;

					ListItem scope = SearchScope.Items.FindByValue(_lookupPickerField.SearchScope);
					if(scope != null)
						scope.Selected = true;

					NewLink.Checked = _lookupPickerField != null ? _lookupPickerField.ShowNewLink : false;

					NewLinkText.Text = _lookupPickerField.NewLinkText;
				}
			}

			//We don't want the user to able to change existing field
			if (field != null)
			{
				// OnSaveChange writes web and list only for a new field, so these two controls
				// stay read-only once the field exists.
				WebField.Enabled = false;
				ListField.Enabled = false;
			}
	    }

		public void OnSaveChange(SPField field, bool isNewField)
		{
			// A direct cast, which throws InvalidCastException when the field is not a
			// LookupPickerField.
			LookupPickerField lookupField = (LookupPickerField)field;

			if (isNewField)
			{
				lookupField.LookupWebId = new Guid(WebField.SelectedValue); 
				lookupField.LookupList = ListField.SelectedValue;
			}				

			lookupField.LookupField = MainDisplayColumnField.SelectedValue;
			// Stores the internal names of the checked items in list order. The result is an empty
			// array when nothing is checked.
			lookupField.AdditionalSearchFields =
				(from ListItem li in AdditionalSearchColumnsField.Items
				 where li.Selected
				 select li.Value).ToArray();

			lookupField.AdditionalDisplayFields =
				(from ListItem li in AdditionalDisplayColumnsField.Items
				 where li.Selected
				 select li.Value).ToArray();

			lookupField.ContentTypes = (from ListItem li in ContentTypes.Items
								  where li.Selected
								  select li.Value).ToArray(); ; 

			lookupField.AllowMultipleValues = AllowMultiValue.Checked;
			lookupField.AllowShowAll = AllowShowAll.Checked;
			lookupField.SearchScope = SearchScope.SelectedValue;
			lookupField.NewLinkText = NewLinkText.Text;
			lookupField.ShowNewLink = NewLink.Checked;
		}

		#region Events

		protected void WebField_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Every dependent control is cleared first, so no column or content type from the
			// previous web's lists survives the change.
			ListField.Items.Clear();
			MainDisplayColumnField.Items.Clear();
			AdditionalSearchColumnsField.Items.Clear();
			AdditionalDisplayColumnsField.Items.Clear();
			ContentTypes.Items.Clear();

			string selectedWeb = WebField.SelectedValue;
			// An empty value is the blank first entry from FillWebDropDown, and choosing it leaves
			// the list drop-down empty.
			if (!string.IsNullOrEmpty(selectedWeb))
			{
				FillListDropDown(selectedWeb);
			}

			this.Page.SetFocus(ListField);
		}
		protected void ListField_SelectedIndexChanged(object sender, EventArgs e)
		{
			AdditionalSearchColumnsField.Items.Clear();
			AdditionalDisplayColumnsField.Items.Clear();
			MainDisplayColumnField.Items.Clear();
			ContentTypes.Items.Clear();

			string selectedList = ListField.SelectedValue;

			if (!string.IsNullOrEmpty(selectedList))
			{
				// Both selected values are Guid strings written by FillWebDropDown and
				// FillListDropDown.
				using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(WebField.SelectedValue)))
				{
					SPList list = web.Lists[new Guid(ListField.SelectedValue)];

					FillMainDisplayColumnList(list);
					FillAdditionalDisplayColumnsList(list);

					FillContentTypes(list);
				}
			}

			this.Page.SetFocus(MainDisplayColumnField);
		}

		#endregion

		private void FillWebDropDown()
		{
			WebField.Items.Add("");
			SPSite site = SPContext.Current.Site;
			// Each SPWeb produced by enumerating AllWebs is disposed by the using block after its
			// title and id are read.
			foreach (SPWeb web in site.AllWebs)
			{
				using (web)
				{
					ListItem li = new ListItem(); 

					li.Text = web.Title;
					li.Value = web.ID.ToString();
					WebField.Items.Add(li);
				}
			}
		}

		private void FillListDropDown(string webIDString)
		{
			// Appends without clearing. The handler clears ListField before calling this on a web
			// change.
			ListField.Items.Add("");

			Guid webId = new Guid(webIDString);
			using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
			{
				foreach (SPList list in web.Lists)
				{
					if (!list.Hidden)
					{
						ListItem li = new ListItem(); 
						li.Text = list.Title;
						li.Value = list.ID.ToString();
						ListField.Items.Add(li);
					}
				}
			}
		}

		private void FillMainDisplayColumnList(SPList list)
		{	
			FillColumnList(list, MainDisplayColumnField.Items);
		}

		/// <summary>
		/// The same column set fills both the search and the display check-box lists.
		/// </summary>
		private void FillAdditionalDisplayColumnsList(SPList list)
		{
			FillColumnList(list, AdditionalSearchColumnsField.Items);
			FillColumnList(list, AdditionalDisplayColumnsField.Items);
		}

		private void FillContentTypes(SPList list)
		{
			foreach (SPContentType type in list.ContentTypes)
			{
				ContentTypes.Items.Add(new ListItem(type.Name, type.Id.ToString()));
			}
		}

		private void FillColumnList(SPList spList, ListItemCollection items)
		{
			foreach (SPField field in GetDisplayColumns(spList))
			{
				// The display text is Title and AuthoringInfo joined by a space, while the stored
				// value is InternalName.
				string desc = field.Title + " " + field.AuthoringInfo;
				ListItem li = new ListItem(desc);
				li.Value = field.InternalName;

				items.Add(li);
			}
		}

		/// <summary>
		/// A lazy iterator that keeps visible Text and Counter fields, Computed fields with
		/// EnableLookup set, and Calculated fields whose output type is Text. Every other field
		/// type is never offered.
		/// </summary>
		private IEnumerable<SPField> GetDisplayColumns(SPList list)
		{
			foreach (SPField field in list.Fields)
			{
				if (field.Hidden)
					continue;

				switch (field.Type)
				{
					case SPFieldType.Text:
					case SPFieldType.Counter:
						yield return field;
						break;

					case SPFieldType.Computed:
						if (!((SPFieldComputed)field).EnableLookup)
							continue;

						yield return field;
						break;

					case SPFieldType.Calculated:
						if (((SPFieldCalculated)field).OutputType != SPFieldType.Text)
							continue;

						yield return field;
						break;
				}
			}
		}
    }
}
