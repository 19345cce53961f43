using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.FrameworkSample.Entities
{
    /// <summary>
    /// An entry of the Employees list, belonging to one department.
    /// </summary>
    [ContentType(CTYPE_ID)]
    public class Employee : Item
    {
        /// <summary>
        /// The Employee Content Type Id (child of Item)
        /// </summary>
        public const string CTYPE_ID = "0x0100F3E6082B0A5F4A96A95EA84E64201226";

        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

        /// <summary>
        /// Lookup field to the Departments list.
        /// </summary>
        public const string LOOKUP_DEPARTMENT = "fLookupDepartment";

        public Employee(int id, string title) : base(id, title)
        {
        }

        public Employee(int id, string title, SPList list) : base(id, title, list)
        {
        }

        public Employee(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web)
        {
        }

        public Employee(SPListItem listItem) : base(listItem)
        {
        }

        public Employee(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web)
        {
        }

        /// <summary>
        /// The employee's department; null when none is set.
        /// </summary>
        public Department Department
        {
            get { return GetLookup<Department>(LOOKUP_DEPARTMENT); }
        }
    }
}
