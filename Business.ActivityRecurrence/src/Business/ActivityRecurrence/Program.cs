/*
 * Expands one recurring activity into separate dated activities. Main deserializes the JSON input,
 * checks the frequency and the date range, resets the shared static state, and then calls
 * SetValidDates. That method moves a shared cursor forward from the series start and collects
 * matching dates. At most 51 dates are gathered, and a count above 50 means overflow, in which
 * case no record is created. Otherwise one CreateRecord request per date goes to the action
 * service, and only the due date changes between requests.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization.Json;
using RalvoRia.ActionServiceReference;

namespace Business.ActivityRecurrence
{
    class Program
    {
        private static FrequencyInfo _frequencyInfo;

        /// <summary>
        /// Number of dates added so far. Every loop stops once it passes 50, so the list holds at
        /// most 51 entries.
        /// </summary>
        private static int _count;
        /// <summary>
        /// Cursor shared by the date methods: each one starts from its current value and leaves it
        /// at the next candidate after the last date it examined.
        /// </summary>
        private static DateTime _processingDate;
        private static List<DateTime> _validDates;

        static void Main(string[] args)
        {
            #region Deserialize

            InputData data;

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var serializer = new DataContractJsonSerializer(typeof(InputData));
                data = (InputData)serializer.ReadObject(stream);
            }

            #endregion

            // Only the text "true", in any letter case, continues; null or anything else ends the
            // run with no output.
            if (!"True".Equals(data.IsRecurring, StringComparison.OrdinalIgnoreCase))
                return;

            _frequencyInfo = new FrequencyInfo(data);

            if (_frequencyInfo.Frequency < 1 || _frequencyInfo.Frequency > 4)
            {
                Console.Error.Write("Invalid Frequency");
                return;
            }

            if (_frequencyInfo.SeriesStartDate == DateTime.MinValue
                || _frequencyInfo.SeriesEndDate == DateTime.MinValue
                || _frequencyInfo.SeriesStartDate >= _frequencyInfo.SeriesEndDate)
            {
                Console.Error.Write("Invalid Date Range");
                return;
            }

            _count = 0;
            _processingDate = _frequencyInfo.SeriesStartDate;
            _validDates = new List<DateTime>();

            SetValidDates();

            if (_validDates.Count < 1)
                Console.Error.Write("No Occurance");
            else if (_count > 50)
            {
                // On overflow the list holds 51 dates. Dropping the last leaves 50, and the 50th
                // is reported as the latest end date that still fits.
                _validDates.RemoveAt(_validDates.Count - 1);
                Console.Error.Write("Too Many Occurance, Max Allowed Series End Date {0}", _validDates[_validDates.Count - 1].ToString("yyyy MMM dd"));
            }
            else
            {
                IActionService actionService = ActionServiceFactory.GetService(data.ServiceUrl);

                #region Create Activities

                // One request and one record object serve every date; only the due date field is
                // overwritten before each call.
                ActionRequest request = new ActionRequest { ActionName = "CreateRecord", SessionId = data.SessionId };

                // DueDate must stay the seventh entry, because the loop below writes to index 6
                // and optional fields are only appended after it.
                List<Field> fields = new List<Field>(new Field[] {
                    new Field { Key = "ActivityType", Value = data.ActivityType },
                    new Field { Key = "Subject", Value = data.Subject },
                    new Field { Key = "Comments", Value = data.Comments },
                    new Field { Key = "Priority", Value = data.Priority },
                    new Field { Key = "Status", Value = data.Status },
                    new Field { Key = "ParentActivityId", Value = data.ActivityId },
                    new Field { Key = "DueDate" }
                });

                if (!String.IsNullOrWhiteSpace(data.MemberType))
                    fields.Add(new Field { Key = "MemberType", Value = data.MemberType });

                if (!String.IsNullOrWhiteSpace(data.MemberId))
                    fields.Add(new Field { Key = "MemberId", Value = data.MemberId });

                if (!String.IsNullOrWhiteSpace(data.RegardingType))
                    fields.Add(new Field { Key = "RegardingType", Value = data.RegardingType });

                if (!String.IsNullOrWhiteSpace(data.RegardingId))
                    fields.Add(new Field { Key = "RegardingId", Value = data.RegardingId });

                if (!String.IsNullOrWhiteSpace(data.RelatedAccountId))
                    fields.Add(new Field { Key = "RelatedAccountId", Value = data.RelatedAccountId });

                if (!String.IsNullOrWhiteSpace(data.AssignedUserId))
                    fields.Add(new Field { Key = "AssignedUserId", Value = data.AssignedUserId });

                Record activity = new Record { EntityName = "Business_Activity", Fields = fields.ToArray() };

                foreach (DateTime validDate in _validDates)
                {
                    // Only the date part of validDate is written; the time portion is fixed text
                    // in the format.
                    activity.Fields[6].Value = validDate.ToString("yyyy-MM-ddT00:00:00Z");
                    request.Input = activity;

                    ActionResponse response = actionService.Perform(request);
                    // A failed call is only written to standard error, and the remaining dates are
                    // still sent.
                    if (!String.IsNullOrEmpty(response.ErrorMessage))
                        Console.Error.WriteLine(response.ErrorMessage);
                }

                #endregion
            }
        }

        #region CheckValidDates

        private static void SetValidDates()
        {
            switch (_frequencyInfo.Frequency)
            {
                case 1: // Every Days
                    CheckDailyFrequency(_frequencyInfo.RecursEveryNDays, _frequencyInfo.SeriesEndDate);
                    break;
                case 2: // Every Weeks
                    CheckWeeklyFrequency();
                    break;
                case 3: // Every Months
                    CheckMonthlyFrequency(_frequencyInfo.RecursEveryNMonths, false);
                    break;
                case 4: // Every Years
                    CheckYearlyFrequency();
                    break;
            }
        }

        /// <summary>
        /// Steps the cursor by recursEveryNDays up to endDate inclusive and keeps a date only when
        /// its weekday is in WeekDays. Example: every 2 days from a Monday with WeekDays Monday and
        /// Wednesday keeps that Monday and Wednesday, then skips five dates, then keeps the Monday
        /// two weeks on. The cursor ends on the first step past endDate, which the weekly rule
        /// relies on.
        /// </summary>
        private static void CheckDailyFrequency(int recursEveryNDays, DateTime endDate)
        {
            while (_count <= 50 && _processingDate <= endDate)
            {
                if (_frequencyInfo.WeekDays.Contains(_processingDate.DayOfWeek))
                {
                    _count++;
                    _validDates.Add(_processingDate);
                }
                _processingDate = _processingDate.AddDays(recursEveryNDays);
            }
        }

        /// <summary>
        /// Scans one seven-day window day by day, then skips the weeks in between. With
        /// RecursEveryNWeeks 2 from the 1st, the scan covers the 1st to the 7th and leaves the
        /// cursor on the 8th; adding (2 - 1) * 7 days moves it to the 15th.
        /// </summary>
        private static void CheckWeeklyFrequency()
        {
            while (_count <= 50 && _processingDate <= _frequencyInfo.SeriesEndDate)
            {
                DateTime endDate = _processingDate.AddDays(6);  // week end
                if (endDate > _frequencyInfo.SeriesEndDate) endDate = _frequencyInfo.SeriesEndDate;

                CheckDailyFrequency(1, endDate);

                int recursEveryNWeeks = (_frequencyInfo.RecursEveryNWeeks - 1) * 7;
                _processingDate = _processingDate.AddDays(recursEveryNWeeks);            // >= week start
            }
        }

        /// <summary>
        /// Moves the cursor to the first matching day on or after it, and for yearly rules on to a
        /// year where the month is MonthOfYear. Each pass then records the cursor and steps ahead
        /// in the way DayOfMonth selects: a fixed day, the last day, or the nth weekday.
        /// </summary>
        private static void CheckMonthlyFrequency(int recursEveryNMonths, bool checkMonthOfYear)
        {
            SetMonthlyProcessingDate();
            if (checkMonthOfYear)
            {
                while (_processingDate.Month != _frequencyInfo.MonthOfYear
                    && _processingDate <= _frequencyInfo.SeriesEndDate)
                {
                    _processingDate = new DateTime(_processingDate.Year + 1, _frequencyInfo.MonthOfYear, 1);
                    SetMonthlyProcessingDate();
                }
            }
            while (_count <= 50 && _processingDate <= _frequencyInfo.SeriesEndDate)
            {
                _count++;
                _validDates.Add(_processingDate);

                if (_frequencyInfo.DayOfMonth == 1)     // N Day(s) Every N Month(s)
                {
                    // AddMonths clamps to the month end (31 Jan + 1 month gives 28 or 29 Feb), so
                    // the loop below pulls the day back up to CalendarDay. In a shorter month it
                    // stops at that month's last day.
                    _processingDate = _processingDate.AddMonths(recursEveryNMonths);
                    int targetDay = Math.Min(_frequencyInfo.CalendarDay, DateTime.DaysInMonth(_processingDate.Year, _processingDate.Month));
                    while (_processingDate.Day < targetDay
                        && _processingDate <= _frequencyInfo.SeriesEndDate)
                    {
                        _processingDate = _processingDate.AddDays(targetDay - _processingDate.Day);
                    }
                }
                else if (_frequencyInfo.DayOfMonth == 2)    // Last Day Every N Month(s)
                {
                    // AddMonths may land on an earlier day in a longer month. For example, 28 Feb
                    // plus one month is 28 Mar, which the next line moves forward 3 days to 31
                    // Mar.
                    _processingDate = _processingDate.AddMonths(recursEveryNMonths);
                    int lastDayOfThisMonth = DateTime.DaysInMonth(_processingDate.Year, _processingDate.Month);
                    if (_processingDate.Day < lastDayOfThisMonth) _processingDate = _processingDate.AddDays(lastDayOfThisMonth - _processingDate.Day);
                }
                else     // The 1st to 7th Day Of Week Every N Month(s)             
                {
                    // The month may exceed 12 here; for example, November plus 3 gives 14, which
                    // DayOfWeekInMonth rolls into February of the next year.
                    int year = _processingDate.Year;
                    int month = _processingDate.Month + recursEveryNMonths;
                    // Weekday codes are offset by 10, so 11 means Monday and 16 means Saturday.
                    DayOfWeek weekDay = (DayOfWeek)(_frequencyInfo.DayOfMonth - 10);
                    _processingDate = DayOfWeekInMonth(year, month, weekDay, _frequencyInfo.WeekOfMonth);
                }

                if (checkMonthOfYear)
                {
                    while (_processingDate.Month != _frequencyInfo.MonthOfYear
                        && _processingDate <= _frequencyInfo.SeriesEndDate)
                    {
                        _processingDate = new DateTime(_processingDate.Year + 1, _frequencyInfo.MonthOfYear, 1);
                        SetMonthlyProcessingDate();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the cursor to the 1st of MonthOfYear: this year if that month is still ahead, next
        /// year if it has passed. If the cursor is already in that month, its day is kept. The rule
        /// then runs as monthly with a 12-month step and the month check on.
        /// </summary>
        private static void CheckYearlyFrequency()
        {
            if (_processingDate.Month < _frequencyInfo.MonthOfYear)
                _processingDate = new DateTime(_processingDate.Year, _frequencyInfo.MonthOfYear, 1);
            else if (_processingDate.Month > _frequencyInfo.MonthOfYear)
            {
                _processingDate = new DateTime(_processingDate.Year + 1, _frequencyInfo.MonthOfYear, 1);
            }

            CheckMonthlyFrequency(12, true);
        }

        /// <summary>
        /// Aligns the cursor to a date in its month, or in the next month, that fits DayOfMonth.
        /// </summary>
        private static void SetMonthlyProcessingDate()
        {
            if (_frequencyInfo.DayOfMonth == 1)
            {
                while (_processingDate.Day > _frequencyInfo.CalendarDay
                    && _processingDate <= _frequencyInfo.SeriesEndDate)
                {
                    // The day offset uses the day before the move. Example with CalendarDay 30
                    // from 31 Jan in a non-leap year: AddMonths gives 28 Feb, minus one day gives
                    // 27 Feb, and the loop below lifts it to 28 Feb, the month's last day.
                    _processingDate = _processingDate.AddMonths(1).AddDays(_frequencyInfo.CalendarDay - _processingDate.Day);
                }
                int targetDay = Math.Min(_frequencyInfo.CalendarDay, DateTime.DaysInMonth(_processingDate.Year, _processingDate.Month));
                while (_processingDate.Day < targetDay
                    && _processingDate <= _frequencyInfo.SeriesEndDate)
                {
                    _processingDate = _processingDate.AddDays(targetDay - _processingDate.Day);
                }
            }
            else if (_frequencyInfo.DayOfMonth == 2)
            {
                int lastDayOfThisMonth = DateTime.DaysInMonth(_processingDate.Year, _processingDate.Month);
                if (_processingDate.Day < lastDayOfThisMonth) _processingDate = _processingDate.AddDays(lastDayOfThisMonth - _processingDate.Day);
            }
            else
            {
                int year = _processingDate.Year;
                int month = _processingDate.Month;
                DayOfWeek weekDay = (DayOfWeek)(_frequencyInfo.DayOfMonth - 10);
                _processingDate = DayOfWeekInMonth(year, month, weekDay, _frequencyInfo.WeekOfMonth);
                // An nth weekday that falls before the series start is replaced by the same slot
                // in the following month. That month + 1 may be 13, which DayOfWeekInMonth rolls
                // over.
                if (_processingDate < _frequencyInfo.SeriesStartDate)
                    _processingDate = DayOfWeekInMonth(year, month + 1, weekDay, _frequencyInfo.WeekOfMonth);
            }
        }

        /// <summary>
        /// Returns the weekOfMonth-th weekDay of the month. Values below 2 give the first
        /// occurrence; values above 4 give the last, found as the first occurrence of the next
        /// month minus seven days.
        /// </summary>
        private static DateTime DayOfWeekInMonth(int year, int month, DayOfWeek weekDay, int weekOfMonth)
        {
            if (weekOfMonth > 4) month++;
            while (month > 12)
            {
                year++;
                month -= 12;
            }
            DateTime firstDayOfMonth = new DateTime(year, month, 1);

            // Days from the 1st to the first weekDay: if the 1st is a Thursday (4) and Monday (1)
            // is wanted, -(4 - 1) is -3, plus 7 gives 4, so the result is the 5th.
            int dayNumber = -((int)firstDayOfMonth.DayOfWeek - (int)weekDay);
            if (dayNumber < 0) dayNumber += 7;
            firstDayOfMonth = firstDayOfMonth.AddDays(dayNumber);

            if (weekOfMonth < 2) return firstDayOfMonth;
            if (weekOfMonth > 4) return firstDayOfMonth.AddDays(-7);

            return firstDayOfMonth.AddDays((weekOfMonth - 1) * 7);
        }

        #endregion
    }
}
