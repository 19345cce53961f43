/*
 * Represents a contact record as a BaseEntity whose string properties each read and write one
 * named value through the inherited Get and Set helpers. The public constants hold those value
 * keys, and every property passes its own constant, so other code can use the same constant to
 * refer to a value without repeating the string. The constructors add nothing and forward to the
 * matching BaseEntity constructors.
 */
using Microsoft.SharePoint;

namespace zalvetra.at.sp.Entities
{
    public class Contact : BaseEntity
    {

        /// <summary>
        /// Keys passed to Get and Set. Each constant's text equals the name of the property that
        /// uses it, so changing a value here changes which stored value that property reads and
        /// writes.
        /// </summary>
        public const string FIRST_NAME = "FirstName";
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

        /// <summary>
        /// Every property below follows the same pattern: the getter calls Get&lt;string&gt; and
        /// the setter calls Set&lt;string&gt; with the same key, so adding a property means adding
        /// a constant and pairing it in both accessors.
        /// </summary>
        public string FirstName
        {
            get { return Get<string>(FIRST_NAME); }
            set { Set<string>(FIRST_NAME, value); }
        }

        public string FullName
        {
            get { return Get<string>(FULL_NAME); }
            set { Set<string>(FULL_NAME, value); }
        }


        public string Email
        {
            get { return Get<string>(EMAIL); }
            set { Set<string>(EMAIL, value); }
        }


        public string Company
        {
            get { return Get<string>(COMPANY); }
            set { Set<string>(COMPANY, value); }
        }


        public string JobTitle
        {
            get { return Get<string>(JOB_TITLE); }
            set { Set<string>(JOB_TITLE, value); }
        }


        public string WorkPhone
        {
            get { return Get<string>(WORK_PHONE); }
            set { Set<string>(WORK_PHONE, value); }
        }


        public string HomePhone
        {
            get { return Get<string>(HOME_PHONE); }
            set { Set<string>(HOME_PHONE, value); }
        }


        public string CellPhone
        {
            get { return Get<string>(CELL_PHONE); }
            set { Set<string>(CELL_PHONE, value); }
        }

        public string WorkFax
        {
            get { return Get<string>(WORK_FAX); }
            set { Set<string>(WORK_FAX, value); }
        }

        public string WorkAddress
        {
            get { return Get<string>(WORK_ADDRESS); }
            set { Set<string>(WORK_ADDRESS, value); }
        }


        public string WorkCity
        {
            get { return Get<string>(WORK_CITY); }
            set { Set<string>(WORK_CITY, value); }
        }


        public string WorkState
        {
            get { return Get<string>(WORK_STATE); }
            set { Set<string>(WORK_STATE, value); }
        }


        public string WorkZip
        {
            get { return Get<string>(WORK_ZIP); }
            set { Set<string>(WORK_ZIP, value); }
        }


        public string WorkCountry
        {
            get { return Get<string>(WORK_COUNTRY); }
            set { Set<string>(WORK_COUNTRY, value); }
        }


        public string WebPage
        {
            get { return Get<string>(WEB_PAGE); }
            set { Set<string>(WEB_PAGE, value); }
        }


        public string Comments
        {
            get { return Get<string>(COMMENTS); }
            set { Set<string>(COMMENTS, value); }
        }


        /// <summary>
        /// The overloads mirror BaseEntity: an empty instance, one built from event properties with
        /// a web, one wrapping an existing list item, and one taking all three. Each only calls the
        /// base constructor.
        /// </summary>
        public Contact()
            : base() { }
        public Contact(SPWeb web, SPItemEventProperties eventProperties)
            : base(web, eventProperties) { }
        public Contact(SPListItem listItem)
            : base(listItem) { }
        public Contact(SPWeb web, SPItemEventProperties eventProperties, SPListItem listItem)
            : base(web, eventProperties, listItem) { }

    }

}
