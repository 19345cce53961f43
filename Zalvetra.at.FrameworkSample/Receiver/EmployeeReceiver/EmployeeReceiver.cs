/*
 * Keeps department employee counts in line with employee items. The constructor registers two
 * configurations with the base receiver. Adds and updates that touch fLookupDepartment decrease
 * the department named in the changed values and increase the employee's Department. Deletions
 * lower the count of the employee's department.
 */
using System;
using Microsoft.SharePoint;
using Zalvetra.at.FrameworkSample.Entities;
using Zalvetra.at.SharePoint.Receiver;
using Zalvetra.at.SharePoint.Repositories;

namespace Zalvetra.at.FrameworkSample.Receiver.EmployeeReceiver
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class EmployeeReceiver: BaseItemReceiver
    {
        public EmployeeReceiver()
        {
            AddItemEventConfig(new ItemEventConfig
            {
                EventTypes = new[] { SPEventReceiverType.ItemAdded , SPEventReceiverType.ItemUpdating },
                OnChangedFields = new[] { "fLookupDepartment" },
                Callback = OnDepartmentChange
            });

            AddItemEventConfig(new ItemEventConfig
            {
                EventTypes = new[] { SPEventReceiverType.ItemDeleting },
                Callback = OnDeleting
            });
        }

        private void OnDepartmentChange(ItemEventArgs args)
        {
            Employee employee = (Employee)args.Entity;

            // When the key is absent or its value is empty, there is no department to decrease, so
            // only the increase below runs.
            if (args.ChangedValues.ContainsKey("fLookupDepartment") && 
                    !String.IsNullOrEmpty(Convert.ToString(args.ChangedValues["fLookupDepartment"])))
            {
                ListRepository dptRepo = new ListRepository("Lists/Departments", args.Web);
                // The stored lookup string is parsed to get the department item's ID for the
                // repository lookup.
                var value = new SPFieldLookupValue(Convert.ToString(args.ChangedValues["fLookupDepartment"]));
                Department dpt = dptRepo.GetEntity<Department>(value.LookupId);
                dpt.DecreaseEmployeeCount();
            }

            // A null Department leaves counts unchanged. When both branches run, one department is
            // decreased and the other is increased.
            if (employee.Department != null)
            {
                employee.Department.IncreaseEmployeeCount();
            }
        }

        private void OnDeleting(ItemEventArgs args)
        {
            Employee employee = (Employee)args.Entity;

            if (employee.Department != null)
            {
                employee.Department.DecreaseEmployeeCount();
            }
        }
    }
}
