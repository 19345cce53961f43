/*
 * Parses iCalendar text into objects by reflection. SetProperties collects the properties tagged
 * with CalendarKeyWordAttribute and has Split cut the text into one raw value per keyword. It then
 * converts each value: CalendarComponent types are created and given the text through Init,
 * generic lists of components are filled by splitting on repeated keywords, and DateTime values
 * are stripped of parameters and parsed by CreateDTFormat. Any other value is assigned as a
 * string. GetCurrentTimeZone stands apart from this flow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.Core.Utils;
using System.Linq;
using System.Collections;
using Zalvetra.at.SharePoint.Utils;
using System.Text.RegularExpressions;

namespace Zalvetra.at.SharePoint.Mail.ICalendar
{
    public class Utilities
    {
        /// <summary>
        /// iCalendar parameter names whose NAME=value pairs SetProperties removes from plain
        /// values.
        /// </summary>
        public static string[] AdditionalParameters = new string[]{"ALTREP",
"CN",
"CUTYPE",
"DELEGATED-FROM",
"DELEGATED-TO",
"DIR",
"ENCODING",
"FMTTYPE",
"FBTYPE",
"LANGUAGE",
"MEMBER",
"PARTSTAT",
"RANGE",
"RELATED",
"RELTYPE",
"ROLE",
"RSVP",
"SENT-BY",
"TZID",
"VALUE"};
        /// <summary>
        /// Maps each keyword to the text after its first counted occurrence, up to the nearest
        /// other keyword. For "CN=Jo;MAILTO:a@b" with keywords CN and MAILTO, CN gets "=Jo;",
        /// trimmed to "Jo", and MAILTO gets "a@b". A keyword absent from the text maps to an empty
        /// string.
        /// </summary>
        public static Dictionary<string, string> Split(string iCalendarString, string[] seperators)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();

            foreach (string seperator in seperators)
                if (iCalendarString.Contains(seperator))
                {

                    string icalendar = iCalendarString;

                    while (icalendar.Contains(seperator))
                    {
                        bool skip = false;
                        // An occurrence is skipped when a longer keyword containing it starts
                        // earlier but not at position 0, as START does inside ";DTSTART:..."; if
                        // every occurrence is skipped, the keyword gets no entry.
                        foreach (string s in seperators.Where((a) => a != seperator && a.Contains(seperator)))
                            if (icalendar.IndexOf(s) > 0 && icalendar.IndexOf(s) < icalendar.IndexOf(seperator))
                                skip = true;

                        icalendar = icalendar.Substring(icalendar.IndexOf(seperator) + seperator.Length);
                        if (skip) continue;

                        // int.MaxValue marks that no other keyword follows, so the value runs to
                        // the end of the text.
                        int index = int.MaxValue;

                        foreach (string s in seperators)
                        {
                            if (s != seperator && icalendar.IndexOf(s) > -1 && ((index == int.MaxValue) || (icalendar.IndexOf(s) < index)))
                            {
                                index = icalendar.IndexOf(s);
                            }
                        }
                        string val = icalendar;
                        if (index != int.MaxValue)
                        {
                            val = icalendar.Substring(0, index);
                        }
                        // Only the first occurrence is kept; later ones are consumed without
                        // effect. A folded line (line break plus one space or tab) is unfolded.
                        if (!res.ContainsKey(seperator))
                            res.Add(seperator, val.Replace("\r\n ", "").Replace("\r\n\t", "").Replace("\r\n", "").TrimStart(new char[] { ';', ':', '=' }).TrimEnd(new char[] { ';', ':', '=' }));
                    }
                }
                else
                    res.Add(seperator, string.Empty);

            return res;
        }

        /// <summary>
        /// Turns compact iCalendar date-time text such as "20240131T093000Z" into
        /// 2024-01-31T09:30:00 by inserting separators and cutting to 19 chars; a date-only value
        /// such as "20240131" gives midnight. Empty or bad input returns DateTime.MinValue.
        /// </summary>
        public static DateTime CreateDTFormat(string text)
        {
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    text = text.Insert(4, "-").Insert(7, "-");
                    if (text.Length > 10)
                        text = text.Insert(13, ":").Insert(16, ":");
                    if (text.Length > 19)
                        text = text.Substring(0, 19);
                    // "20240131T093000Z" becomes "2024-01-31T09:30:00" after the cut, so the
                    // trailing Z is dropped and the result is not marked as UTC; parsing follows
                    // the current culture of Convert.ToDateTime.
                    return Convert.ToDateTime(text);
                }
            }
            catch
            { }
            return DateTime.MinValue;
        }

        public static TimeZoneInfo GetCurrentTimeZone()
        {
            // Matches on the StandardName of the legacy TimeZone.CurrentTimeZone and returns the
            // first system zone with that name, or null if none has it.
            foreach (TimeZoneInfo timeZone in TimeZoneInfo.GetSystemTimeZones())
                if (timeZone.StandardName == TimeZone.CurrentTimeZone.StandardName)
                    return timeZone;
            return null;
        }

        public static void SetProperties(object target, string iCalendarString)
        {
            var valueProperties = from p in target.GetType().GetProperties()
                                  where p.GetCustomAttributes(typeof(CalendarKeyWordAttribute), true).Count() > 0
                                  select p;
            // Single throws when a property carries more than one CalendarKeyWordAttribute.
            var keyWords = valueProperties.Select(p => (from ca in p.GetCustomAttributes(typeof(CalendarKeyWordAttribute), true) select (ca as CalendarKeyWordAttribute).KeyWord).Single()).ToArray();
            var results = Split(iCalendarString, keyWords);

            foreach (var property in valueProperties)
            {
                var keyWord = (from ca in property.GetCustomAttributes(typeof(CalendarKeyWordAttribute), true) select (ca as CalendarKeyWordAttribute).KeyWord).Single();
                var rawValue = results[keyWord];

                //hier wird die Value rein gelegt
                string v = Convert.ToString(rawValue);
                object value = rawValue;
                if (property.PropertyType.IsSubclassOf(typeof(CalendarComponent)))
                {

                    // The component type needs a public parameterless constructor; Init receives
                    // the raw value text.
                    var component = (CalendarComponent)Activator.CreateInstance(property.PropertyType);
                    component.Init(v);
                    value = component;
                }
                else if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericArguments().Any(gt => gt.IsSubclassOf(typeof(CalendarComponent))))
                {
                    //Generic
                    var type = property.PropertyType.GetGenericArguments().First(gt => gt.IsSubclassOf(typeof(CalendarComponent)));

                    // A List<T> is built whatever generic type the property declares, so the
                    // property must accept a List<T> or SetValue throws.
                    var genericType = typeof(List<>).MakeGenericType(new Type[] { type });
                    var list = Activator.CreateInstance(genericType);
                    // The value is cut at each further occurrence of the same keyword, since Split
                    // does not stop there. With keyword ATTENDEE, the text "ATTENDEE:x;ATTENDEE:y"
                    // gives "x;ATTENDEE:y", which yields components from "x;" and ":y".
                    while (!string.IsNullOrEmpty(v))
                    {
                        string val = v.IndexOf(keyWord) < 0 ? v : v.Remove(v.IndexOf(keyWord));
                        v = v.IndexOf(keyWord) < 0 ? string.Empty : v.Substring(v.IndexOf(keyWord) + keyWord.Count());

                        var component = (CalendarComponent)Activator.CreateInstance(type);
                        component.Init(val);
                        (list as IList).Add(component);

                    }
                    value = list;
                }
                else
                {

                    foreach (string s in AdditionalParameters)
                    {
                        // Each parameter's NAME=value pair, with the value ending at ':' or ';',
                        // is removed. For example, "TZID=Europe/Vienna:20240131T093000" leaves
                        // ":20240131T093000", and the trims below drop the leading colon.
                        string val = Regex.Match(v, s + @"=(?<value>[^\:\;]*)").Groups["value"].Value;
                        if (!string.IsNullOrEmpty(val))
                        {
                            v = v.Replace(s + "=" + val, "");
                        }
                    }
                    v = v.TrimStart(';').TrimStart(':');
                    // Only a property typed exactly DateTime is parsed here; spaces, ';' and ':'
                    // are removed first, so CreateDTFormat sees compact digits.
                    if (property.PropertyType.FullName == typeof(System.DateTime).FullName)
                    {
                        v = v.Replace(" ", "").Replace(";", "").Replace(":", "");
                        value = CreateDTFormat(v);
                    }
                    else
                        value = v;

                }
                // Any type not handled above receives the string, so such a property must accept
                // one.
                property.SetValue(target, value, null);

            }
        }
    }
}
