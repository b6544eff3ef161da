/*
 * Holds one recurrence rule as typed values for the date calculations in Program. The first
 * constructor parses the string fields of an InputData. Any field that fails to parse keeps the
 * default that TryParse writes: 0 for numbers and DateTime.MinValue for dates. The second
 * constructor stores already typed values as given. All fields are readonly, so a rule cannot
 * change after construction.
 */
using System;
using System.Collections.Generic;

namespace Business.ActivityRecurrence
{
    internal class FrequencyInfo
    {
        #region Constructor

        /// <summary>
        /// A weekday counts only when its flag parses as true, so null, empty, "false" or any other
        /// text leaves that day out, and WeekDays may end up empty.
        /// </summary>
        public FrequencyInfo(InputData data)
        {
            // A Frequency that fails to parse becomes 0, which Main rejects as outside 1 to 4.
            Int32.TryParse(data.Frequency, out Frequency);
            Int32.TryParse(data.RecursEveryNDays, out RecursEveryNDays);
            Int32.TryParse(data.RecursEveryNWeeks, out RecursEveryNWeeks);
            WeekDays = new List<DayOfWeek>();
            Boolean isTrue;
            if (Boolean.TryParse(data.OnMonday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Monday);
            if (Boolean.TryParse(data.OnTuesday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Tuesday);
            if (Boolean.TryParse(data.OnWednesday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Wednesday);
            if (Boolean.TryParse(data.OnThursday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Thursday);
            if (Boolean.TryParse(data.OnFriday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Friday);
            if (Boolean.TryParse(data.OnSaturday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Saturday);
            if (Boolean.TryParse(data.OnSunday, out isTrue) && isTrue)
                WeekDays.Add(DayOfWeek.Sunday);
            Int32.TryParse(data.RecursEveryNMonths, out RecursEveryNMonths);
            Int32.TryParse(data.MonthOfYear, out MonthOfYear);
            Int32.TryParse(data.DayOfMonth, out DayOfMonth);
            Int32.TryParse(data.CalendarDay, out CalendarDay);
            Int32.TryParse(data.WeekOfMonth, out WeekOfMonth);
            // An unparsed date becomes DateTime.MinValue, the value Main tests for when it rejects
            // the range.
            DateTime.TryParse(data.SeriesStartDate, out SeriesStartDate);
            DateTime.TryParse(data.SeriesEndDate, out SeriesEndDate);
        }

        public FrequencyInfo(int frequency, int recursEveryNDays, int recursEveryNWeeks, IList<DayOfWeek> weekDays, int recursEveryNMonths, int monthOfYear, int dayOfMonth, int calendarDay, int weekOfMonth, DateTime seriesStartDate, DateTime seriesEndDate)
        {
            Frequency = frequency;
            RecursEveryNDays = recursEveryNDays;
            RecursEveryNWeeks = recursEveryNWeeks;
            // The caller's list reference is stored directly, so later changes to that list show
            // through here.
            WeekDays = weekDays;
            RecursEveryNMonths = recursEveryNMonths;
            MonthOfYear = monthOfYear;
            DayOfMonth = dayOfMonth;
            CalendarDay = calendarDay;
            WeekOfMonth = weekOfMonth;
            SeriesStartDate = seriesStartDate;
            SeriesEndDate = seriesEndDate;
        }

        #endregion

        #region Public Data Members

        public readonly int Frequency;      // 1 - Days, 2 - Weeks, 3 - Months, 4 - Years

        // Day
        public readonly int RecursEveryNDays;

        // Week
        public readonly int RecursEveryNWeeks;
        /// <summary>
        /// Read by the day-by-day scan for daily and weekly rules, which counts a date only when
        /// its weekday is in this list, for example Monday and Wednesday.
        /// </summary>
        public readonly IList<DayOfWeek> WeekDays;

        // Month
        public readonly int RecursEveryNMonths;
        public readonly int MonthOfYear;

        // Month & Year
        public readonly int DayOfMonth;     // 1 - Calendar Day, 2 - Last Day, otherwise - DayOfWeek + 10
        /// <summary>
        /// Day number used when DayOfMonth is 1. In months shorter than this value, the calculation
        /// uses the month's last day instead.
        /// </summary>
        public readonly int CalendarDay;
        public readonly int WeekOfMonth;    // 1 - First, 2 - Second, 3 - Third, 4 - Fourth, 5 - Last

        public readonly DateTime SeriesStartDate;
        public readonly DateTime SeriesEndDate;

        #endregion
    }
}
