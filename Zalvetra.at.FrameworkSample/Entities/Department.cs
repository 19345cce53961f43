using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.FrameworkSample.Entities
{
    /// <summary>
    /// An entry of the Departments list, with its employee head-count.
    /// </summary>
    [ContentType(CTYPE_ID)]
    public class Department : Item
    {
        /// <summary>
        /// The Department Content Type Id (child of Item)
        /// </summary>
        public const string CTYPE_ID = "0x01007E90819102A2462EA76CDC66057550FD";

        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

        /// <summary>
        /// Number field holding the employee head-count.
        /// </summary>
        public const string EMPLOYEE_COUNT = "fEmployeeCount";

        public Department(int id, string title) : base(id, title)
        {
        }

        public Department(int id, string title, SPList list) : base(id, title, list)
        {
        }

        public Department(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web)
        {
        }

        public Department(SPListItem listItem) : base(listItem)
        {
        }

        public Department(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web)
        {
        }

        public double EmployeeCount
        {
            get { return Get<double>(EMPLOYEE_COUNT); }
            set { Set<double>(EMPLOYEE_COUNT, value); }
        }

        /// <summary>
        /// Adds one employee and saves the department (without firing its events).
        /// </summary>
        public void IncreaseEmployeeCount()
        {
            EmployeeCount = EmployeeCount + 1;
            Update();
        }

        /// <summary>
        /// Takes one employee away and saves the department (without firing its events).
        /// </summary>
        public void DecreaseEmployeeCount()
        {
            EmployeeCount = EmployeeCount - 1;
            Update();
        }
    }
}
