/*
 * Gives typed access to items of the built-in SharePoint Event content type, whose id 0x0102
 * extends the Item id 0x01. Each property maps to one field internal name through the inherited
 * Get<T> and Set helpers. Dates are read as DateTime and flags as bool. The constructors forward
 * to Item unchanged.
 */
using System;

using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.SharePoint.Entities
{
    [ContentType(CTYPE_ID)]
    public class Event : Item
    {
        /// <summary>
        /// The Sharepoint Event Content Type Id
        /// </summary>
        public const string CTYPE_ID = "0x0102";

        /// <summary>
        /// The Sharepoint Event Content Type SPContentTypeId
        /// </summary>
        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);


        //Event 
        public const string LOCATION = "Location";
        public const string EVENT_DATE = "EventDate";
        public const string END_DATE = "EndDate";
        public const string DESCRIPTION = "Description";
        /// <summary>
        /// The internal names of the all-day and recurrence flags start with "f".
        /// </summary>
        public const string ALL_DAY_EVENT = "fAllDayEvent";
        public const string RECURRENCE = "fRecurrence";
        public const string WORKSPACE = "Workspace";
        public const string WORKSPACE_LINK = "WorkspaceLink";

        #region Methods

        public SPFieldUrlValue Workspace
        {
            // The stored text is parsed by SPFieldUrlValue, which splits it into a URL and a
            // description.
            get { return new SPFieldUrlValue(Get<string>(WORKSPACE)); }
            // Set receives the SPFieldUrlValue object itself, not its text.
            set { Set(WORKSPACE, value); }
        }

        public bool WorkspaceLink
        {
            get { return Get<bool>(WORKSPACE_LINK); }
            set { Set(WORKSPACE_LINK, value); }
        }

        public string Location
        {
            get { return Get<string>(LOCATION); }
            set { Set(LOCATION, value); }
        }

        public DateTime EventDate
        {
            get { return Get<DateTime>(EVENT_DATE); }
            set { Set(EVENT_DATE, value); }
        }

        public DateTime EndDate
        {
            get { return Get<DateTime>(END_DATE); }
            set { Set(END_DATE, value); }
        }

        public string Description
        {
            get { return Get<string>(DESCRIPTION); }
            set { Set(DESCRIPTION, value); }
        }

        public bool AllDayEvent
        {
            get { return Get<bool>(ALL_DAY_EVENT); }
            set { Set(ALL_DAY_EVENT, value); }
        }

        /// <summary>
        /// Recurrence is read as a plain string, even though its internal name starts with "f" like
        /// the all-day flag.
        /// </summary>
        public string Recurrence
        {
            get { return Get<string>(RECURRENCE); }
            set { Set(RECURRENCE, value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Like the Contact constructors, these only forward to the matching Item constructors.
        /// </summary>
        public Event(int id, string title) : base(id, title)
        {
        }

        public Event(int id, string title, SPList list) : base(id, title, list)
        {
        }

        public Event(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web)
        {
        }

        public Event(SPListItem listItem) : base(listItem)
        {
        }

        public Event(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web)
        {
        }

        #endregion
    }
}
