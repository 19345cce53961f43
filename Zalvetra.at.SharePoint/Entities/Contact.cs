/*
 * Gives typed access to items of the built-in SharePoint Contact content type, whose id 0x0106
 * extends the Item id 0x01. Each property reads or writes one list field, named by a string
 * constant, through the Get<T> and Set helpers it inherits from Item. The constructors only
 * forward to the matching Item constructors, so they build a Contact from an id and title, a list
 * item, or event receiver properties. All values are handled as strings.
 */
using System;

using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.SharePoint.Entities
{
    /// <summary>
    /// The attribute links this class to the content type id declared below.
    /// </summary>
    [ContentType(CTYPE_ID)]
    public class Contact : Item
    {
        /// <summary>
        /// The Sharepoint Contact Content Type Id
        /// </summary>
        public const string CTYPE_ID = "0x0106";

        /// <summary>
        /// The Sharepoint Contact Content Type SPContentTypeId
        /// </summary>
        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);


        //Contact
        public const string FIRST_NAME = "FirstName";
        /// <summary>
        /// These constants are field internal names, not display names, and the property accessors
        /// below pass them as-is to Get and Set.
        /// </summary>
        public const string FULL_NAME = "FullName";
        public const string EMAIL = "Email";
        public const string COMPANY = "Company";
        public const string JOB_TITLE = "JobTitle";
        public const string WORK_PHONE = "WorkPhone";
        public const string HOME_PHONE = "HomePhone";
        public const string CELL_PHONE = "CellPhone";
        public const string WORK_FAX = "WorkFax";
        public const string WORK_ADDRESS = "WorkAddress";
        public const string WORK_CITY = "WorkCity";
        public const string WORK_STATE = "WorkState";
        public const string WORK_ZIP = "WorkZip";
        public const string WORK_COUNTRY = "WorkCountry";
        public const string WEB_PAGE = "WebPage";
        public const string COMMENTS = "Comments";


        #region Methods
        #region Contact

        /// <summary>
        /// Every property in this region follows the same pattern: the getter calls
        /// Get&lt;string&gt; and the setter calls Set with the same constant.
        /// </summary>
        public string FirstName
        {
            get { return Get<string>(FIRST_NAME); }
            set { Set(FIRST_NAME, value); }
        }

        public string FullName
        {
            get { return Get<string>(FULL_NAME); }
            set { Set(FULL_NAME, value); }
        }

        public string Email
        {
            get { return Get<string>(EMAIL); }
            set { Set(EMAIL, value); }
        }

        public string Company
        {
            get { return Get<string>(COMPANY); }
            set { Set(COMPANY, value); }
        }

        public string JobTitle
        {
            get { return Get<string>(JOB_TITLE); }
            set { Set(JOB_TITLE, value); }
        }

        public string WorkPhone
        {
            get { return Get<string>(WORK_PHONE); }
            set { Set(WORK_PHONE, value); }
        }

        public string HomePhone
        {
            get { return Get<string>(HOME_PHONE); }
            set { Set(HOME_PHONE, value); }
        }

        public string CellPhone
        {
            get { return Get<string>(CELL_PHONE); }
            set { Set(CELL_PHONE, value); }
        }

        public string WorkFax
        {
            get { return Get<string>(WORK_FAX); }
            set { Set(WORK_FAX, value); }
        }

        public string WorkAddress
        {
            get { return Get<string>(WORK_ADDRESS); }
            set { Set(WORK_ADDRESS, value); }
        }

        public string WorkCity
        {
            get { return Get<string>(WORK_CITY); }
            set { Set(WORK_CITY, value); }
        }

        public string WorkState
        {
            get { return Get<string>(WORK_STATE); }
            set { Set(WORK_STATE, value); }
        }

        public string WorkZip
        {
            get { return Get<string>(WORK_ZIP); }
            set { Set(WORK_ZIP, value); }
        }

        public string WorkCountry
        {
            get { return Get<string>(WORK_COUNTRY); }
            set { Set(WORK_COUNTRY, value); }
        }

        public string WebPage
        {
            get { return Get<string>(WEB_PAGE); }
            set { Set(WEB_PAGE, value); }
        }

        public string Comments
        {
            get { return Get<string>(COMMENTS); }
            set { Set(COMMENTS, value); }
        }

        #endregion

        #endregion
        #region Constructors

        /// <summary>
        /// Builds a contact from an id and title with no list item behind it.
        /// </summary>
        public Contact(int id, string title) : base(id, title)
        {
        }

        /// <summary>
        /// Same as the previous constructor, with the list the contact belongs to.
        /// </summary>
        public Contact(int id, string title, SPList list) : base(id, title, list)
        {
        }

        /// <summary>
        /// Used from event receivers, where the item's data comes from the event properties within
        /// the given web.
        /// </summary>
        public Contact(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web)
        {
        }

        /// <summary>
        /// Wraps an item that already exists.
        /// </summary>
        public Contact(SPListItem listItem) : base(listItem)
        {
        }

        /// <summary>
        /// Receives the event properties along with the list item, for receivers where both are
        /// available.
        /// </summary>
        public Contact(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web)
        {
        }

        #endregion
    }
}
