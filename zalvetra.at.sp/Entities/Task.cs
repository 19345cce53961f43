/*
 * Wraps a task list item in typed properties. Each property reads or writes the field named by its
 * constant through BaseEntity's Get, Set, GetUserOrGroup and SetUserOrGroup. Each constructor
 * passes its arguments unchanged to the BaseEntity constructor with the same parameters.
 */
using System;
using Microsoft.SharePoint;
using zalvetra.at.sp.Tools.LinQ;
using zalvetra.at.sp.Tools;


namespace zalvetra.at.sp.Entities
{
    public class Task : BaseEntity
    {
        /// <summary>
        /// These constants are the field internal names used as keys by the properties below.
        /// </summary>
        public const string PERCENT_COMPLETE = "PercentComplete";
        public const string START_DATE = "StartDate";
        public const string TASK_STATUS = "TaskStatus";
        public const string TASK_DUE_DATE = "TaskDueDate";
        public const string PRIORITY = "Priority";
        public const string BODY = "Body";
        public const string ASSIGNED_TO = "AssignedTo";

        public double PercentComplete
        {
            get { return Get<double>(PERCENT_COMPLETE); }
            set { Set(PERCENT_COMPLETE, value); }
        }

        public DateTime StartDate
        {
            get { return Get<DateTime>(START_DATE); }
            set { Set(START_DATE, value); }
        }

        public string TaskStatus
        {
            get { return Get<string>(TASK_STATUS); }
            set { Set(TASK_STATUS, value); }
        }

        /// <summary>
        /// Only TaskDueDate is virtual, so a derived entity can change how the due date is read or
        /// stored.
        /// </summary>
        public virtual DateTime TaskDueDate
        {
            get { return Get<DateTime>(TASK_DUE_DATE); }
            set { Set(TASK_DUE_DATE, value); }
        }

        public string Priority
        {
            get { return Get<string>(PRIORITY); }
            set { Set(PRIORITY, value); }
        }

        public string Body
        {
            get { return Get<string>(BODY); }
            set { Set(BODY, value); }
        }
        /// <summary>
        /// Typed as SPPrincipal, so the value can be either a user or a group.
        /// </summary>
        public SPPrincipal AssignedTo
        {
            get { return GetUserOrGroup(ASSIGNED_TO); }
            set { SetUserOrGroup(ASSIGNED_TO, value); }
        }


        public Task()
            : base()
        {
        }

        public Task(SPWeb web, SPItemEventProperties eventProperties)
            : base(web, eventProperties)
        {
        }

        public Task(SPListItem listItem)
            : base(listItem)
        {
        }

        public Task(SPWeb web, SPItemEventProperties eventProperties, SPListItem listItem)
            : base(web, eventProperties, listItem)
        {
        }
    }
}
