/*
 * Organizer value of an iCalendar entry; the MAILTO and CN keyword attributes let
 * Utilities.SetProperties fill EMail and CN from text, and the second constructor sets both
 * directly.
 */
namespace Zalvetra.at.SharePoint.Mail.ICalendar
{
    public class Organizer : CalendarComponent
    {
        public Organizer()
        {

        }

        public Organizer(string mailTo, string name)
        {
            CN = name;
            EMail = mailTo;
        }



        string _email;
        [CalendarKeyWord("MAILTO")]
        public string EMail
        {
            get { return _email; }
            set { _email = value; }
        }

        string _cn;
        [CalendarKeyWord("CN")]
        public string CN
        {
            get { return _cn; }
            set { _cn = value; }
        }
    }
}
