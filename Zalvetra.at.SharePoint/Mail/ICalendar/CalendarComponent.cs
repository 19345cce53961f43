/*
 * Holds iCalendar data, and Init fills this instance by passing it with the raw string to
 * Utilities.SetProperties.
 */
using Zalvetra.at.SharePoint.Utils;

namespace Zalvetra.at.SharePoint.Mail.ICalendar
{
    public class CalendarComponent
    {
        public CalendarComponent()
        {
        }

        public void Init(string iCalendarString)
        {
            Utilities.SetProperties(this, iCalendarString);
        }
    }
}
