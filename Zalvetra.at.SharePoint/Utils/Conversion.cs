/*
 * Converts loosely typed values into a requested type. Dates, booleans, floating-point numbers and
 * lookup values get special handling before the general Convert.ChangeType path, and any exception
 * yields default(T).
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Utils
{
    public static class Conversion
    {
        /// <summary>
        /// Convert values securely trying to do the "right thing"
        /// </summary>
        /// <typeparam name="T">Destination Type</typeparam>
        /// <param name="value">the Value to convert</param>
        /// <returns></returns>
        public static T SafeCast<T>(object value)
        {
            if (value is T)
            {
                return (T)value;
            }
            try
            {
                // A string that fits neither date form below falls through to the general
                // ChangeType conversion.
                if (typeof (T) == typeof (DateTime) && value is string)
                {
                    if (Regex.IsMatch((string)value, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}Z$"))
                    {
                        return (T)(object)SPUtility.CreateDateTimeFromISO8601DateTimeString(value.ToString());
                    }
                    else if (((string)value).StartsWith("0x"))
                    {
                        // Strips "0x" and any "|" and reads the rest as hex ticks. Adding 1600
                        // years moves the tick origin from year 1 to 1601, the origin of Windows
                        // file times, and the result is then converted to local time.
                        var fileTimeDate = new DateTime(long.Parse(value.ToString().Replace("0x", "").Replace("|", ""), NumberStyles.HexNumber));
                        fileTimeDate = fileTimeDate.AddYears(1600);
                        return (T)(object)fileTimeDate.ToLocalTime(); 
                    }
                }

                if (typeof(T) == typeof(bool))
                {
                    var b = false;
                    // "true" and "false" parse directly. Otherwise only the integer 1 gives true,
                    // so "1" is true while "0", "2" or "yes" give false.
                    if (!Boolean.TryParse(Convert.ToString(value), out b))
                    {
                        int i = 0;
                        if (Int32.TryParse(Convert.ToString(value), out i)) b = i == 1;
                    }
                    return (T)(object)b;
                }

                if (typeof(T) == typeof(Double) ||
                    typeof(T) == typeof(Decimal) ||
                    typeof(T) == typeof(Single))
                {
                    // A new NumberFormatInfo uses invariant formatting, so "1.5" converts to 1.5
                    // whatever the thread culture is.
                    return (T)Convert.ChangeType(value, typeof(T), new NumberFormatInfo());
                }

                if (typeof(T) == typeof(SPFieldLookupValue))
                {
                    return (T)(object)new SPFieldLookupValue(Convert.ToString(value));
                }

                if (typeof(T) == typeof(SPFieldLookupValueCollection))
                {
                    return (T)(object)new SPFieldLookupValueCollection(Convert.ToString(value));
                }

                // Objects that do not implement IConvertible are passed on as their string form,
                // because ChangeType requires IConvertible.
                if (!(value is IConvertible))
                {
                    value = value == null ? null : value.ToString();
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return default(T);
            }
        }
    }
}
