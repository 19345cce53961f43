using System;
using System.Linq;

namespace Zalvetra.at.SharePoint.Mail.ICalendar
{
    /// <summary>
    /// <remarks>
    /// Marks Properties of type String. 
    /// Used to format Strings from Exchange into typed DateTime or Integer values
    /// </remarks>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CalendarKeyWordAttribute : Attribute
    {
        /// <summary>
        /// The keyword this property is matched to.
        /// </summary>
        public string KeyWord { get; set; }

        public CalendarKeyWordAttribute(string keyWord)
        {
            this.KeyWord = keyWord;
        }
    }
}
