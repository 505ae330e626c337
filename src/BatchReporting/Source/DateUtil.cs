/*
 * Turns a date keyword into the first and last day of a year or month range relative to the
 * machine's local today, and formats dates as year-month-day. The end date is derived from the
 * start date, so both share one keyword table and the same rejection of unknown keywords.
 */
using System;
using System.Globalization;

namespace IBM.TUAM.Common
{
    class DateUtil
    {
        public static string ConvertDateToShortDisplay(DateTime date)
        {
            // InvariantCulture keeps the Gregorian calendar and ASCII digits whatever the
            // machine's culture is.
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /* first day of the range that the keyword names, relative to today */
        public static DateTime GetDateStartFromKeyword(string dateKeyword)
        {
            DateTime today = DateTime.Today;
            switch (dateKeyword)
            {
                case "CURYEAR":
                    return new DateTime(today.Year, 1, 1);
                case "PREYEAR":
                    return new DateTime(today.Year - 1, 1, 1);
                case "CURMONTH":
                    return new DateTime(today.Year, today.Month, 1);
                case "PREMONTH":
                    // This steps back from the first of this month, so in January it gives the
                    // first of December of the prior year.
                    return new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                default:
                    throw new ArgumentException("Unknown date keyword " + dateKeyword, "dateKeyword");
            }
        }

        /* last day of the range that the keyword names, relative to today */
        public static DateTime GetDateEndFromKeyword(string dateKeyword)
        {
            // An unknown keyword throws here, before the suffix is tested.
            DateTime start = GetDateStartFromKeyword(dateKeyword);
            if (dateKeyword.EndsWith("YEAR"))
            {
                return start.AddYears(1).AddDays(-1);
            }
            // The range ends the day before the next month's first day; for February of a leap
            // year, the 1st plus one month minus one day gives the 29th.
            return start.AddMonths(1).AddDays(-1);
        }
    }
}
