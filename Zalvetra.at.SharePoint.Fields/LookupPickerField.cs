namespace Zalvetra.at.SharePoint.Fields {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System.Security.Permissions;
    using Microsoft.SharePoint.Security;
    using System.Reflection;
    using Zalvetra.at.SharePoint.Fields.Resources;
    using Microsoft.SharePoint.Utilities;
    using System.Globalization;    

    /// <summary>
    /// Implements the LookupPicker field type
    /// </summary>
    [SharePointPermission(System.Security.Permissions.SecurityAction.Demand, ObjectModel = true)]
    public class LookupPickerField : SPFieldLookup {

        /// <summary>
        /// Gets or sets the ID of the List that contains data rows relevant to the lookup
        /// </summary>
        /// <value>The lookup list id.</value>
        public Guid LookupListId {
            // LookupList may hold either a list GUID or a friendly title/URL. A value that is not
            // a GUID falls through to resolving the real list in the lookup web.
            get {
                try {
                    return new Guid(this.LookupList);
                } catch (FormatException) {
                    //we have a friendly title
                    SPWeb lookupWeb = SPContext.Current.Site.OpenWeb(this.LookupWebId);
                    
                    //maybe in another site
                    if (lookupWeb == null) {
                        // If the lookup web cannot be opened, the current context web is searched
                        // instead.
                        lookupWeb = SPContext.Current.Web;
                    }

                    //get the real list
                    SPList list = null;
                    // The value is first tried as given, then as a URL relative to the lookup web,
                    // e.g. "Docs" becomes web URL + "/Docs".
                    try {
                        list = lookupWeb.GetList(this.LookupList);
                    } catch {
                        
                        try {
                            //full url
                            list = lookupWeb.GetList(lookupWeb.Url + "/" + this.LookupList);
                        } catch {
                            

                        }
                    }

                    // An unresolvable list yields Guid.Empty, so callers must handle an empty ID
                    // rather than expect an exception.
                    if (list == null) {
                        if (lookupWeb != SPContext.Current.Web) lookupWeb.Dispose();
                        return Guid.Empty;
                    }

                    // Writing the resolved ID back clears the List attribute and calls Update, so
                    // reading this property can persist the field definition. Later reads then
                    // parse the GUID directly.
                    this.LookupListId = list.ID;
                    if (lookupWeb != SPContext.Current.Web) lookupWeb.Dispose();

                    return list.ID;
                }
            }            
            set {
                SetFieldAttribute("List", "");
                this.LookupList = value.ToString();
                this.Update();
            }
        }

        /// <summary>
        /// Gets or sets the ID of the Web that contains data rows relevant to the lookup
        /// </summary>
        /// <value>The lookup web id.</value>
        public Guid LookupWebId {
            // If the WebId attribute is not a GUID, the List attribute is treated as a URL to
            // locate both the web and the list.
            get {
                string id = this.GetFieldAttribute("WebId");
                try {
                    return new Guid(id);
                } catch (FormatException) {
                    //this is not valid id, try to open web as url string
                    string url = this.GetFieldAttribute("List");
                    SPWeb web = SPContext.Current.Site.OpenWeb(url);

                    //maybe in another site
                    if (web == null)
                    {
                        // A web that cannot be opened from the URL falls back to the current
                        // context web.
                        web = SPContext.Current.Web;
                    }

                    try {
                        //get the real list
                        SPList list = web.GetList(url);

                        if (list != null)
                        {
                          this.LookupListId = list.ID;
                        }
                        base.LookupWebId = web.ID;                        
                    }
                    catch {
                        base.LookupWebId = base.LookupWebId;
                    }

                    // Update runs on both paths, so this getter also persists the field definition
                    // whenever WebId is not a GUID.
                    this.Update();
                    if (web != SPContext.Current.Web) web.Dispose();

                    return base.LookupWebId;
                }
                
            }
            set {
                base.LookupWebId = value;
            }
        }

        /// <summary>
        /// Gets a value indicating if multiple values are possible for this field.
        /// "2009-11-12": Insert "LookupPicker" in the Type string to indicate multi help.
        /// </summary>

        public override bool AllowMultipleValues {
            get {
                return base.AllowMultipleValues;
            }
            set {
                // Method overridden as you need to specify special "LookupPicker"  string for Type instead of Lookup
                base.AllowMultipleValues = value;
                // Type is set after the base setter so the field stays stored as LookupPicker
                // rather than plain Lookup.
                this.SetFieldAttribute("Type", "LookupPicker");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow show all].
        /// </summary>
        /// <value><c>true</c> if [allow show all]; otherwise, <c>false</c>.</value>
        public bool AllowShowAll {
            get {
                string showAll = this.GetFieldAttribute("AllowShowAll");
                // A missing attribute means false. Text that is not "True" or "False" makes
                // bool.Parse throw FormatException.
                return !string.IsNullOrEmpty(showAll) && bool.Parse(showAll);
            }
            set {
                SetFieldAttribute("AllowShowAll", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the additional search fields.
        /// </summary>
        /// <value>The additional search fields.</value>
        public string[] AdditionalSearchFields {
            get {
                object o = GetFieldAttribute("AdditionalSearchFields");
                // Entries are split on semicolon, comma or space but stored joined with
                // semicolons. "A, B" therefore reads back as "A", "", "B".
                if ((o != null) && !string.IsNullOrEmpty(o.ToString()))
                    return o.ToString().Split(new char[] { ';', ',', ' ' });
                return new string[0];
            }
            set {                
                string fieldsAsString = "";
                // A null array is stored as an empty string, which the getter returns as an empty
                // array.
                if (value != null) {
                    fieldsAsString = string.Join(";", value);
                }
                SetFieldAttribute("AdditionalSearchFields", fieldsAsString);
            }
        }

        /// <summary>
        /// Gets or sets the additional display fields.
        /// </summary>
        /// <value>The additional display fields.</value>
        public string[] AdditionalDisplayFields {
            get {
                object o = GetFieldAttribute("AdditionalDisplayFields");
                if ((o != null) && !string.IsNullOrEmpty(o.ToString()))
                    return o.ToString().Split(new char[] { ';', ',', ' ' });
                return new string[0];
            }
            set {
                string fieldsAsString = "";
                if (value != null) {
                    fieldsAsString = string.Join(";", value);
                }
                SetFieldAttribute("AdditionalDisplayFields", fieldsAsString);
            }
        }

        /// <summary>
        /// Gets or sets the content types.
        /// </summary>
        /// <value>The content types.</value>
        public string[] ContentTypes {
            get {
                object o = GetFieldAttribute("ContentTypes");
                if ((o != null) && !string.IsNullOrEmpty(o.ToString()))
                    return o.ToString().Split(new char[] { ';', ',', ' ' });
                return new string[0];
            }
            set {
                this.SetFieldAttribute("ContentTypes", string.Join(";", value));
            }
        }

        /// <summary>
        /// Gets or sets the search scope.
        /// </summary>
        /// <value>The search scope.</value>
        public string SearchScope {
            get {
                return this.GetFieldAttribute("Scope");                
            }
            set {
                SetFieldAttribute("Scope", value);
            }
        }

        /// <summary>
        /// Displays form url type.
        /// </summary>
        private string m_dispFormUrl = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupPickerField"/> class.
        /// </summary>
        /// <param name="fields">The fields.</param>
        /// <param name="fieldName">Name of the field.</param>
        public LookupPickerField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupPickerField"/> class.
        /// </summary>
        /// <param name="fields">The fields.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="displayName">The name of the field to be displayed in the UI.</param>
        public LookupPickerField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName) {
        }
        
        /// <summary>
        /// Returns the current Rendering Control. Allows support for control-overriding redistributions.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl {
            get {
                
                // A new control is created on every read, bound to this field by internal name.
                BaseFieldControl fieldControl = new LookupPickerFieldControl();
                fieldControl.FieldName = this.InternalName;

                return fieldControl;
            }
        }

        /// <summary>
        /// Sets the value of the attribute with the specified name.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <param name="value">The value.</param>
        private void SetFieldAttribute(string attribute, string value) {
            // SetFieldAttributeValue and GetFieldAttributeValue are non-public on the base type,
            // so they are reached through reflection.
            GetType().BaseType.GetMethod("SetFieldAttributeValue",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, new object[] { attribute, value });
        }

        /// <summary>
        /// Gets a value in the attribute with the specified name.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private string GetFieldAttribute(string attribute) {
            MethodInfo method = GetType().BaseType.GetMethod("GetFieldAttributeValue",
                BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
            // A missing attribute is returned as an empty string, never null.
            return (method.Invoke(this, new object[] { attribute }) as string) ?? "";
        }

        /// <summary>
        /// Gets the field value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">MSDN: Occurs if the field value is not a string or SPLookupValue.</exception>
        public override object GetFieldValue(string value) {
            // Any parse failure returns null instead of propagating the exception to the form.
            try {
                return base.GetFieldValue(value);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Builds the lookup in HTML form.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override string GetFieldValueAsHtml(object value) {
            string sValue = base.GetFieldValueAsHtml(value);

            // Return dialog value if defined
            if (String.IsNullOrEmpty(sValue) && !String.IsNullOrEmpty(this.GetFieldValueAsText(value))) {

                string html;
                SPFieldLookupValueCollection valueCollection;

                // Output multi lookup picker value if selected
                if (AllowMultipleValues) {
                    html = string.Empty;

                    try {
                        valueCollection = new SPFieldLookupValueCollection(value.ToString());
                        if (valueCollection == null) {
                            return string.Empty;
                        }

                        // The display form URL is cached on this field instance. An empty string
                        // means access was denied, so later calls return empty without retrying.
                        if (m_dispFormUrl == null) {
                            using (SPSecurity.SuppressAccessDeniedRedirectInScope suppressRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope()) {
                                try {
                                    using (SPWeb web = ParentList.ParentWeb.Site.OpenWeb(this.LookupWebId)) {
                                        SPList list = web.Lists[this.LookupListId];

                                        // PageType=4 opens the list's display form; the item ID is
                                        // appended per value below.
                                        m_dispFormUrl = list.ParentWeb.Url + "/_layouts/listform.aspx?PageType=4&ListId=" + list.ID.ToString();                                        
                                    }
                                } catch (UnauthorizedAccessException) {
                                    m_dispFormUrl = string.Empty;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(m_dispFormUrl)) {
                            return string.Empty;
                        }

                        StringBuilder sb = new StringBuilder();

                        for (int i = 0; i < valueCollection.Count; i++) {
                            if (i > 0) {
                                sb.Append("; ");
                            }

                            StringBuilder hrefLink = new StringBuilder();
                            hrefLink.Append(m_dispFormUrl);
                            hrefLink.Append("&ID=");
                            hrefLink.Append(valueCollection[i].LookupId);
                            hrefLink.Append("&RootFolder=*");

                            sb.Append("<a ");
                            // On UI version 4 or later, outside a dialog, the link opens in a
                            // popup and refreshes the page after it closes. The href stays as a
                            // fallback for plain navigation.
                            if (this.ParentList.ParentWeb.UIVersion > 3 &&
                                !SPContext.Current.IsPopUI) {
                                sb.Append("onclick=\"OpenPopUpPage('");
                                sb.Append(hrefLink);
                                sb.Append("', RefreshPage); return false;\" ");
                            }
                            sb.Append("href=\"");
                            sb.Append(hrefLink);
                            sb.Append("\">");

                            // Lookup values are HTML-encoded because they come from user-editable
                            // list data.
                            sb.Append(SPHttpUtility.HtmlEncode(valueCollection[i].LookupValue));

                            sb.Append("</a>");
                        }

                        html = sb.ToString();

                    } catch (ArgumentException)	{
                    }

                    // An ArgumentException while parsing the value leaves this as an empty string.
                    return html;
                } else {                    

                    // Single values are returned as HTML-encoded invariant-culture text without a link.
                    string sValueAsString = value is string ? (string)value : Convert.ToString(value, CultureInfo.InvariantCulture);
                    return SPHttpUtility.HtmlEncode(sValueAsString);
                }
            } else {
                return sValue;
            }            
        }
    }
}
