using System;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using System.Reflection;
using SPFieldLookup = Microsoft.SharePoint.SPFieldLookup;
using System.Web.UI;
using zalvetra.at.sp.Controls;


namespace zalvetra.at.sp.Fields
{
    /// <summary>
    /// LookupPicker FieldControl which allows to set additional features such as
    /// <list type="Bullet">
    /// <item>AllowShowAll - Show the Add All and Remove All buttons. This basicly enables to edit multi value fields.</item>
    /// <item>AdditionalSearchFields - Allows to define additional fields to search.</item>
    /// </list>
    /// </summary>
    [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
    public class LookupPickerField : SPFieldLookup
    {
        /// <summary>
        /// Gets the list Guid from the LookupList Property.
        /// </summary>
        public Guid LookupListId
        {
            get
            {
                // Throws a FormatException when LookupList is not a GUID string, for example when
                // it is empty.
                return new Guid(base.LookupList);
            }
        }

        public override bool AllowMultipleValues
        {
            get
            {
                return base.AllowMultipleValues;
            }
            set
            {
                base.AllowMultipleValues = value;
                // Every assignment re-stamps the schema type as LookupPicker, so the custom field
                // type stays in the schema after the base setter changes it.
                SetFieldAttribute("Type", "LookupPicker");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Add All and Remove All buttons are shown.
        /// </summary>
        public bool AllowShowAll
        {
            get
            {
                string value = GetFieldAttribute("AllowShowAll");
                // A missing attribute means false; a value other than "True" or "False" makes
                // bool.Parse throw.
                return String.IsNullOrEmpty(value) ? false : bool.Parse(value);
            }
            set
            {
                SetFieldAttribute("AllowShowAll", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the new link is shown.
        /// </summary>
        public bool ShowNewLink
        {
            get
            {
                string value = GetFieldAttribute("ShowNewLink");
                return String.IsNullOrEmpty(value) ? false : bool.Parse(value);
            }
            set
            {
                SetFieldAttribute("ShowNewLink", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets additional serach fields in the search and display results.
        /// </summary>
        public string[] AdditionalSearchFields
        {
            get
            {
                object value = GetFieldAttribute("AdditionalSearchFields");
                if (value != null && !String.IsNullOrEmpty(value.ToString()))
                    return value.ToString().Split(';',',',' ');
                return new string[0];
            }
            set
            {
                string searchFields = "";
                if(value != null)
                    searchFields = String.Join(";", value);

                SetFieldAttribute("AdditionalSearchFields", searchFields);
            }
        }

        /// <summary>
        /// Gets or sets additional fields that are displayed in the search results.
        /// </summary>
        public string[] AdditionalDisplayFields
        {
            get
            {
                object value = GetFieldAttribute("AdditionalDisplayFields");
                if (value != null && !String.IsNullOrEmpty(value.ToString()))
                    return value.ToString().Split(';', ',', ' ');
                return new string[0];
            }
            set
            {
                string searchFields = "";
                if (value != null)
                    searchFields = String.Join(";", value);

                SetFieldAttribute("AdditionalDisplayFields", searchFields);
            }
        }

        /// <summary>
        /// Gets or sets the ContentTypes (ContentType name based) in the search and display results.
        /// </summary>
        public string[] ContentTypes
        {
            get
            {
                object value = GetFieldAttribute("ContentTypes");
                // Names may contain spaces, so a space is no separator here.
                if (value != null && !String.IsNullOrEmpty(value.ToString()))
                    return value.ToString().Split(';', ',');
                return new string[0];
            }
            set
            {
                SetFieldAttribute("ContentTypes", value != null ? String.Join(";", value) : "");
            }
        }

        /// <summary>
        /// Gets or sets the search scope.
        /// </summary>
        public string SearchScope
        {
            get
            {
                return GetFieldAttribute("Scope");
            }
            set
            {
                SetFieldAttribute("Scope", value);
            }
        }

        /// <summary>
        /// Gets or sets the New Link Text.
        /// </summary>
        public string NewLinkText
        {
            get
            {
                return GetFieldAttribute("NewLinkText");
            }
            set
            {
                SetFieldAttribute("NewLinkText", value);
            }
        }

        /// <summary>
        /// Creates a new Microsoft.SharePoint.WebVontrol.SPFieldLookup propertyes.
        /// type, DisplayName> and ID attributes from the schema, then calls Microsoft.SharePoint.SPFieldLookup.
        /// </summary>
        /// <param name="fields">
        /// The collection of the Microsoft.SharePoint.SPField objects in which the field is to be included.
        /// This field collection is a list of the fields included in a SharePoint list of a SharePoint list item.
        /// </param>
        /// <param name="fieldName">A string that contains the name of the field. This becomes the field’s Microsoft.SharePoint.SPField.InternalName property.</param>
        public LookupPickerField(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        /// <summary>
        /// Constructs a new Microsoft.SharePoint.SPFieldLookup object from the specified Microsoft.SharePoint.SPFieldCollection object
        /// that has the specified field type and display name attributes.
        /// </summary>
        /// <param name="fields">
        /// The Microsoft.SharePoint.SPFieldCollection object that represents the fields object of the Web site to which the new field is to be added.
        /// </param>
        /// <param name="typeName">
        /// A string that contains the type of the field, such as Lookup.
        /// This value becomes the Microsoft.SharePoint.SPField.Type property of the created field.
        /// </param>
        /// <param name="displayName">
        /// A string that contains the display name of the field.
        /// This value becomes the Microsoft.SharePoint.SPField.Title property of the created field.
        /// </param>
        public LookupPickerField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        /// <summary>
        /// Returns the Microsoft.SharePoint.WebControls.BaseFieldControl object that is associated with this field.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                Controls.LookupPickerFieldControl control = new Controls.LookupPickerFieldControl();
                control.FieldName = this.InternalName;
                return control;
            }
        } 

        #region Private Methods

        private void SetFieldAttribute(string attribute, string value)
        {
            // The attribute helpers are non-public members of the parent type, reached by
            // reflection on the type above base.GetType().BaseType. The call fails if no such
            // method exists there.
            MethodInfo method = base.GetType().BaseType.GetMethod("SetFieldAttributeValue",
                BindingFlags.Instance | BindingFlags.NonPublic);

            method.Invoke(this, new object[] { attribute, value });
        }

        private string GetFieldAttribute(string attribute)
        {
            MethodInfo method = base.GetType().BaseType.GetMethod("GetFieldAttributeValue",
                BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
            // A missing attribute returns "" instead of null, so callers can test with
            // String.IsNullOrEmpty.
            return method.Invoke(this, new object[] { attribute }) as string ?? "";
        }

        #endregion

        /// <summary>
        /// Any parse error returns null instead of throwing, so a malformed stored value reads as
        /// empty.
        /// </summary>
        public override object GetFieldValue(string value)
        {
            try
            {
                return base.GetFieldValue(value);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
