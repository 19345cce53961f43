namespace Zalvetra.at.SharePoint.Fields {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Runtime.Serialization;
    using Microsoft.SharePoint;
    using System.IO;    

    /// <summary>
    /// LookupPicker data class
    /// </summary>
    [Serializable()]
    public class LookupPickerData : ISerializable {
        /// <summary>
        /// The serialized properties default to empty IDs, null arrays and show-all enabled until a
        /// constructor assigns them.
        /// </summary>
        private Guid _webID = Guid.Empty;
        private Guid _listID = Guid.Empty;
        private string[] _additionalSearchFields = null;
        private string[] _additionalDisplayFields = null;
        private string _lookupField = null;
        private string[] _allDisplayFields = null;
        private string[] _allSearchFields = null;
        private string _idFieldName;
        private bool _allowMultiValue = false;
        private bool _allowShowAll = true;
        private string[] _contentTypes;
        private string _searchScope;

        /// <summary>
        /// Gets all display fields.
        /// </summary>
        /// <value>All display fields.</value>
        public string[] AllDisplayFields {
            // The list is built once and cached with the lookup field always first.
            // _additionalDisplayFields must be non-null, because the List constructor rejects
            // null.
            get {
                if (_allDisplayFields == null) {
                    List<string> fields = new List<string>(_additionalDisplayFields);
                    fields.Insert(0, this._lookupField);
                    _allDisplayFields = fields.ToArray();
                }
                return _allDisplayFields;
            }
        }

        /// <summary>
        /// Gets all search fields.
        /// </summary>
        /// <value>All search fields.</value>
        public string[] AllSearchFields {
            get {
                // Same rule as the display fields: cached on first read, lookup field first, and
                // the additional search fields must be non-null.
                if (_allSearchFields == null) {
                    List<string> fields = new List<string>(_additionalSearchFields);
                    fields.Insert(0, this._lookupField);
                    _allSearchFields = fields.ToArray();
                }
                return _allSearchFields;
            }
        }

        /// <summary>
        /// Gets the ID field of the lookup list.
        /// </summary>
        /// <value>The ID field name.</value>
        public string IDFieldName {
            get {
                return _idFieldName;
            }
        }

        /// <summary>
        /// Gets the field used as the lookup value
        /// </summary>
        public string LookupField {
            get {
                return _lookupField;
            }
        }

        /// <summary>
        /// Gets the additional search fields
        /// </summary>
        public string[] AdditionalSearchFields {
            get {
                return _additionalSearchFields;
            }
        }

        /// <summary>
        /// Gets the additional display fields
        /// </summary>
        public string[] AdditionalDisplayFields {
            get {
                return _additionalDisplayFields;
            }
        }

        /// <summary>
        /// Gets the web ID
        /// </summary>
        public Guid WebID {
            get {
                return _webID;
            }
        }

        /// <summary>
        /// Gets the list ID
        /// </summary>
        public Guid ListID {
            get {
                return _listID;
            }
        }

        /// <summary>
        /// Gets a value indicated that multiple values are allowed
        /// </summary>
        public bool AllowMultiValue {
            get {
                return _allowMultiValue;
            }
        }

        /// <summary>
        /// Gets a value indicating if show all button is allowed next to search (if needed)
        /// </summary>
        public bool AllowShowAll {
            get {
                return _allowShowAll;
            }
        }

        /// <summary>
        /// Gets the content types.
        /// </summary>
        /// <value>The content types.</value>
        public string[] ContentTypes {
            get {
                return _contentTypes;
            }
        }

        /// <summary>
        /// Gets the search scope.
        /// </summary>
        /// <value>The search scope.</value>
        public string SearchScope {
            get {
                return _searchScope;
            }
        }        

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupPickerData"/> class.
        /// </summary>
        /// <param name="webID">The ID of the web.</param>
        /// <param name="listID">The ID of the list.</param>
        /// <param name="lookupField">The name of the field used as the lookup value.</param>
        /// <param name="additionalSearchFields">The additional search fields.</param>
        /// <param name="additionalDisplayFields">The additional display fields.</param>
        /// <param name="idFieldName">Name of the id field.</param>
        /// <param name="allowMultiValue">if set to <c>true</c> [allow multi value].</param>
        /// <param name="allowShowAll">if set to <c>true</c> [allow show all].</param>
        /// <param name="contentTypes">The content types.</param>
        /// <param name="searchScope">The search scope.</param>
        public LookupPickerData(Guid webID, Guid listID, string lookupField, string[] additionalSearchFields,
            string[] additionalDisplayFields, string idFieldName, bool allowMultiValue, bool allowShowAll, string[] contentTypes, string searchScope) {
            _webID = webID;
            _listID = listID;
            _lookupField = lookupField;
            _additionalSearchFields = additionalSearchFields;
            _additionalDisplayFields = additionalDisplayFields;
            _idFieldName = idFieldName;
            _allowMultiValue = allowMultiValue;
            _allowShowAll = allowShowAll;
            _contentTypes = contentTypes;
            _searchScope = searchScope;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupPickerData"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext"/>) for this serialization.</param>
        protected LookupPickerData(SerializationInfo info, StreamingContext context) {
            // The key names here must match those written in GetObjectData, or deserialization
            // fails. "IDField" is the key for _idFieldName.
            _webID = (Guid)info.GetValue("WebID", typeof(Guid));
            _listID = (Guid)info.GetValue("ListID", typeof(Guid));
            _lookupField = info.GetString("LookupField");
            _additionalSearchFields = (string[])info.GetValue("AdditionalSearchFields", typeof(string[]));
            _additionalDisplayFields = (string[])info.GetValue("AdditionalDisplayFields", typeof(string[]));
            _idFieldName = info.GetString("IDField");
            _allowMultiValue = info.GetBoolean("AllowMultiValue");
            _allowShowAll = info.GetBoolean("AllowShowAll");
            _contentTypes = (string[])info.GetValue("ContentTypes", typeof(string[]));
            _searchScope = info.GetString("SearchScope");
        }

        /// <summary>
        /// Populates a <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext"/>) for this serialization.</param>
        /// <exception cref="T:System.Security.SecurityException">
        /// The caller does not have the required permission.
        /// </exception>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            // Every key written here is read back by the protected constructor. Renaming one
            // breaks data already stored.
            info.AddValue("WebID", this._webID);
            info.AddValue("ListID", this._listID);
            info.AddValue("LookupField", this._lookupField);
            info.AddValue("AdditionalSearchFields", this._additionalSearchFields);
            info.AddValue("AdditionalDisplayFields", this._additionalDisplayFields);
            info.AddValue("IDField", this._idFieldName);
            info.AddValue("AllowMultiValue", this._allowMultiValue);
            info.AddValue("AllowShowAll", this._allowShowAll);
            info.AddValue("ContentTypes", this._contentTypes);
            info.AddValue("SearchScope", this._searchScope);
        }

        /// <summary>
        /// Serializes the specified picker data.
        /// </summary>
        /// <param name="pickerData">The picker data.</param>
        /// <returns></returns>
        public static string Serialize(LookupPickerData pickerData) {
            using (MemoryStream memoryStream = new MemoryStream()) {
                // DataContractSerializer uses the ISerializable members. string[] is registered as
                // a known type for the array values.
                DataContractSerializer serializer = new DataContractSerializer(typeof(LookupPickerData), new Type[] { typeof(string[]) });
                serializer.WriteObject(memoryStream, pickerData);
                // Base64 keeps the XML payload safe to store as a plain string property.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Deserializes the specified custom property.
        /// </summary>
        /// <param name="customProperty">The custom property.</param>
        /// <returns></returns>
        public static LookupPickerData Deserialize(string customProperty) {
            LookupPickerData data = null;
            // Null or empty input returns null. Input that is not valid Base64 throws
            // FormatException.
            if (!string.IsNullOrEmpty(customProperty)) {
                byte[] buffer = Convert.FromBase64String(customProperty);
                using (MemoryStream memoryStream = new MemoryStream(buffer)) {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(LookupPickerData), new Type[] { typeof(string[]) });
                    data = (LookupPickerData)serializer.ReadObject(memoryStream);
                }
            }
            return data;
        }
        /// <summary>
        /// Gets the content types.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        public SPContentType[] GetContentTypes(SPList list) {
            
            // Uses the content type list configured on this instance.
            return LookupPickerData.GetContentTypes(list, ContentTypes);
        }

        /// <summary>
        /// Gets the content types.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="contentTypes">The content types.</param>
        /// <returns></returns>
        public static SPContentType[] GetContentTypes(SPList list, string[] contentTypes) {
            List<SPContentType> result = new List<SPContentType>();            
            foreach (string contentTypeString in contentTypes) {
                // Strings starting with "0x01" are treated as content type IDs, and BestMatch maps
                // them to the closest list content type. Anything else is looked up by name.
                if (contentTypeString.StartsWith("0x01")) {
                    //content type id
                    result.Add(list.ContentTypes[list.ContentTypes.BestMatch(new SPContentTypeId(contentTypeString))]);
                } else {
                    //content type plain name
                    result.Add(list.ContentTypes[contentTypeString]);
                }
            }

            // Results keep the order of the configured strings.
            return result.ToArray();
        }
    }

}
