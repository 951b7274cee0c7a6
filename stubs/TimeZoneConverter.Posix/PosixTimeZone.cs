// Stand-in for the TimeZoneConverter.Posix package (not served by the package feed): converts a
// TimeZoneInfo to a POSIX TZ string (IEEE 1003.1), as the ONVIF TimeZone.TZ element carries it.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TimeZoneConverter.Posix
{
    public static class PosixTimeZone
    {
        /// <summary>
        /// The zone's rule for the current year, e.g. "&lt;+01&gt;-1&lt;+02&gt;,M3.5.0,M10.5.0/3" for
        /// Central Europe or "&lt;-05&gt;5" for a zone without daylight saving time. Zone names
        /// are written in the numeric &lt;+hh[mm]&gt; form.
        /// </summary>
        public static string FromTimeZoneInfo(TimeZoneInfo timeZoneInfo)
        {
            if (timeZoneInfo == null)
                throw new ArgumentNullException(nameof(timeZoneInfo));

            var year = DateTime.UtcNow.Year;
            var standardOffset = timeZoneInfo.BaseUtcOffset;
            var rule = timeZoneInfo.SupportsDaylightSavingTime
                ? timeZoneInfo.GetAdjustmentRules().FirstOrDefault(item =>
                    item.DateStart.Year <= year && item.DateEnd.Year >= year && item.DaylightDelta != TimeSpan.Zero)
                : null;

            var result = new StringBuilder();
            result.Append(Name(standardOffset)).Append(Offset(standardOffset.Negate()));
            if (rule == null)
                return result.ToString();

            var daylightOffset = standardOffset + rule.DaylightDelta;
            result.Append(Name(daylightOffset));
            if (rule.DaylightDelta != TimeSpan.FromHours(1))
                result.Append(Offset(daylightOffset.Negate()));
            result.Append(',').Append(Transition(rule.DaylightTransitionStart))
                .Append(',').Append(Transition(rule.DaylightTransitionEnd));
            return result.ToString();
        }

        private static string Name(TimeSpan offset)
        {
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            var value = offset.Duration();
            return value.Minutes == 0
                ? string.Format(CultureInfo.InvariantCulture, "<{0}{1:00}>", sign, (int)value.TotalHours)
                : string.Format(CultureInfo.InvariantCulture, "<{0}{1:00}{2:00}>", sign, (int)value.TotalHours, value.Minutes);
        }

        private static string Offset(TimeSpan offset)
        {
            var sign = offset < TimeSpan.Zero ? "-" : "";
            return sign + Time(offset.Duration());
        }

        private static string Time(TimeSpan value)
        {
            var text = ((int)value.TotalHours).ToString(CultureInfo.InvariantCulture);
            if (value.Minutes != 0 || value.Seconds != 0)
                text += string.Format(CultureInfo.InvariantCulture, ":{0:00}", value.Minutes);
            if (value.Seconds != 0)
                text += string.Format(CultureInfo.InvariantCulture, ":{0:00}", value.Seconds);
            return text;
        }

        private static string Transition(TimeZoneInfo.TransitionTime transition)
        {
            string date;
            if (transition.IsFixedDateRule)
            {
                // Jn counts 1..365 and never counts 29 February.
                var dayOfYear = new DateTime(2001, transition.Month, Math.Min(transition.Day, DateTime.DaysInMonth(2001, transition.Month))).DayOfYear;
                date = "J" + dayOfYear.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Week 5 means the last such day of the month in both notations.
                date = string.Format(CultureInfo.InvariantCulture, "M{0}.{1}.{2}", transition.Month, transition.Week, (int)transition.DayOfWeek);
            }

            var timeOfDay = transition.TimeOfDay.TimeOfDay;
            return timeOfDay == TimeSpan.FromHours(2) ? date : date + "/" + Time(timeOfDay);
        }
    }
}
