using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace zalvetra.at.sp.EMails.ICalendar
{
    public class Utilities
    {
        /// <summary>
        /// Splits the string by seperators like "BEGIN:", "DTSTART:", "DTEND:". The seperators must be indeed in the source.
        /// </summary>
        /// <param name="iCalendarString">ICalendarString</param>
        /// <param name="seperators">Array of sequencing string (seperators)</param>
        /// <returns>Dictionary[sequence, value]</returns>
        public static Dictionary<string, string> Split(string iCalendarString, string[] seperators)
        {
            // Create the return value: the ICalendarString as Dictionary
            Dictionary<string, string> result = new Dictionary<string, string>();

            // prevents that there are seperators only once in the ICalendarString
            foreach (var seperator in seperators)
            {
                if (!iCalendarString.Contains(seperator))
                {
                    result.Add(seperator, string.Empty);
                    continue;
                }

                // substring of the ICalendarString
                string _value = iCalendarString;


                while (_value.Contains(seperator))
                {
                    // checks if there are multiple seperator-effekts as: "DTEND:" and "DTEND;TZID:"
                    bool hasMultipleSeperatorEffect = false;

                    foreach (var _otherSeperator in from _otherSeperator in seperators
                                                    where _otherSeperator != seperator && _otherSeperator.Contains(seperator)
                                                    select _otherSeperator)
                    {
                        // A match is skipped when a longer separator containing this one occurs
                        // earlier in the remaining text. For example, "DTEND;TZID:" found before
                        // "DTEND:" stops "DTEND:" from taking that value.
                        if (_value.IndexOf(_otherSeperator) > 0 && _value.IndexOf(_otherSeperator) < _value.IndexOf(seperator))
                            hasMultipleSeperatorEffect = true;
                    }


                    // substring the ICalendarString
                    _value = _value.Substring(_value.IndexOf(seperator) + seperator.Length);



                    if (!hasMultipleSeperatorEffect)
                    {
                        #region Find position of next "seperator-string"
                        int nextSeperatorPos = int.MaxValue;


                        // The value ends at the earliest occurrence of any separator, or runs to
                        // the end of the text when none follows.
                        foreach (var sep in seperators)
                            if (_value.IndexOf(sep) > -1)
                                if (nextSeperatorPos == int.MaxValue || _value.IndexOf(sep) < nextSeperatorPos)
                                    nextSeperatorPos = _value.IndexOf(sep);
                        #endregion


                        // takes the substring to the next "seperator-string"
                        string substring = _value;

                        if (nextSeperatorPos != int.MaxValue)
                            substring = _value.Substring(0, nextSeperatorPos);


                        // remove \r and \n's
                        substring = substring.Replace("\r\n", "");


                        // Add substring to output-dictionary
                        if (result.ContainsKey(seperator))
                            result[seperator] = result[seperator] + seperator + substring;
                        else
                            result.Add(seperator, substring);
                    }
                }
            }

            return result;
        }




        /// <summary>
        /// Creates a modified DateTime as proper "DateTime"-Format string.
        /// </summary>
        /// <param name="text">DateTime: yyyyMMddTHHmmssZ or yyyyMMdd</param>
        /// <returns>Proper DateTime, if wrong format return: DateTime.MinValue</returns>
        public static DateTime CreateDTFormat(string text)
        {
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    // Turns "20240101T101500Z" into "2024-01-01T10:15:00". Only the first 19
                    // characters are kept, which drops the Z, so the result is not marked as UTC.
                    // A date-only value becomes "2024-01-01".
                    text = text.Insert(4, "-").Insert(7, "-");

                    if (text.Length > 10)
                        text = text.Insert(13, ":").Insert(16, ":");

                    if (text.Length > 19)
                        text = text.Substring(0, 19);

                    return Convert.ToDateTime(text);
                }
            }
            catch
            {

            }

            // Empty or unparsable input gives DateTime.MinValue instead of throwing.
            return DateTime.MinValue;
        }


        /// <summary>
        /// Returns the current time zone info.
        /// </summary>
        /// <returns>TimeZoneInfo</returns>
        public static TimeZoneInfo GetCurrentTimeZone()
        {
            // Matched by standard name, so the method returns null when no system zone has that
            // name.
            foreach (TimeZoneInfo tzinfo in TimeZoneInfo.GetSystemTimeZones())
                if (tzinfo.StandardName == TimeZone.CurrentTimeZone.StandardName)
                    return tzinfo;

            return null;
        }




        /// <summary>
        /// Extracts the single ICalendar properties, located in an object as "ICalendarKeyWord" attributes.
        /// </summary>
        /// <param name="target">ICalendar-Object.</param>
        /// <param name="iCalendarString">ICalendarString.</param>
        public static void SetProperties(object target, string iCalendarString)
        {
            // get a list of all Properties with at least one ICalendarKeyWord-Attribute. Note: Sometime the same ICalendarKeyWords are used in sub-objects as in the parent object, e.g. "DTSTART:" and "DTEND:" in Event and Scheduling objects.
            var properties = from p in target.GetType().GetProperties()
                             where p.GetCustomAttributes(typeof(ICalendarKeyWord), true).Count() > 0
                             select p;

            // split the ICalendarString by the ICalendarKeyWord-Attributes
            string[] icalKeyWords = (from p in properties select (from object ca in p.GetCustomAttributes(typeof(ICalendarKeyWord), true) select (ca as ICalendarKeyWord).KeyWord).Single()).ToArray();
            Dictionary<string, string> splittedICalendar = Split(iCalendarString, icalKeyWords);

            // assign the value of the property. Parse it for certain data-types DateTime, ...
            foreach (var p in properties)
            {
                object value = splittedICalendar[(from object ca in p.GetCustomAttributes(typeof(ICalendarKeyWord), true) select (ca as ICalendarKeyWord).KeyWord).Single()];

                // Object, like "Scheduling" in "Event" needs to init itself separatly
                if (p.PropertyType.IsSubclassOf(typeof(ICalendarComponent)))
                {
                    ICalendarComponent o = (ICalendarComponent)Activator.CreateInstance(p.PropertyType);
                    o.Init(Convert.ToString(value));
                    value = o;
                }
                else if (p.PropertyType.FullName == typeof(DateTime).FullName)
                {
                    string dt = Convert.ToString(value);

                    // Keeps the text from the last colon onward, so parameters such as TZID are
                    // dropped before parsing.
                    if (dt.Contains(":"))
                        dt = dt.Substring(dt.LastIndexOf(":"));

                    dt = dt.Replace(" ", "").Replace(";", "").Replace(":", "");

                    value = Utilities.CreateDTFormat(dt);
                }


                // set property new value
                p.SetValue(target, value, null);
            }
        }

    }

    /// <summary>
    /// An Attribute that should be used for all ICalendar properties, that are supposed to be automatically extracted, parsed, ... from an ICalendarString.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ICalendarKeyWord : Attribute
    {
        #region Properties

        public string KeyWord { get; set; }

        #endregion

        #region Constructor

        public ICalendarKeyWord(string keyWord)
        {
            KeyWord = keyWord;
        }

        #endregion
    }

}
