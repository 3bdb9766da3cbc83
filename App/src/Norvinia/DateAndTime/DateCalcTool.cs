/*
 * Computes working days and reporting periods from DateTime values. Saturdays, Sundays and a
 * settable comma-separated list of dd.MM. holiday dates count as non-working days. bIsWorkingDay
 * combines these tests and feeds both the search for a future date and the count of non-working
 * time between two instants. GetPeriodStartAndEnd turns a period kind and a back-count into either
 * day-length windows, via GetDayLengthPeriodAux, or whole calendar months, via
 * GetDiffCalMonthDate. The holiday string is the only instance state, so SetHolidays must run
 * before the lookups it should affect.
 */
using System;
using System.Globalization;
using System.Threading;
namespace Norvinia.DateAndTime
{
    public class DateCalcTool
    {
        /// <summary>
        /// Used to place month ends at 23:59:59, which is 86399 seconds into the day.
        /// </summary>
        public const int iSecondsPerDay = 86400;
        public enum enumTimePeriod
        {
            Day, Week, BiWeek, FourWeeks, Month, Quarter,
        }

        /// <summary>
        /// Each entry is a day and month in dd.MM. form followed by a comma; there is no year, so
        /// the same dates apply in every year.
        /// </summary>
        protected string strCfgHolidays = "01.01.,06.01.,22.04.,25.04.,01.05.,02.06.,24.06.,06.12.,24.12.,25.12.,26.12.,";

        public DateCalcTool()
        {
        }

        public void SetHolidays(string strHolidayString)
        {
            // The list is replaced whole and stored as given, so entries must keep the dd.MM. form
            // that bIsHoliday searches for.
            strCfgHolidays = strHolidayString;
        }

        public string GetHolidays()
        {
            return strCfgHolidays;
        }

        public bool bIsHoliday(DateTime _dt)
        {
            // dd.MM. is passed
            string strDt = _dt.ToString("dd.MM.");
            // A plain substring search, so the order of entries does not matter and the commas are
            // never split on.
            if (strCfgHolidays.Contains(strDt))
            {
                return true;
            }
            return false;
        }
        public bool bIsWeekendDay(DateTime dt)
        {
            CultureInfo ciPrevCulture = Thread.CurrentThread.CurrentCulture;
            // The thread culture is changed only for this test and restored in finally, even if
            // the body throws.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fi-FI");
            try
            {
                if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday)
                {
                    return true;
                }
                return false;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ciPrevCulture;
            }
        }
        public int GetDayOfWeekIndex(DateTime dt)
        {
            CultureInfo ciPrevCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fi-FI");
            try
            {
                // Index starts on Monday: Monday is 0 and Sunday is 6. GetDayLengthPeriodAux
                // subtracts this index to reach the Monday of the reference week.
                switch (dt.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        return 0;
                    case DayOfWeek.Tuesday:
                        return 1;
                    case DayOfWeek.Wednesday:
                        return 2;
                    case DayOfWeek.Thursday:
                        return 3;
                    case DayOfWeek.Friday:
                        return 4;
                    case DayOfWeek.Saturday:
                        return 5;
                    case DayOfWeek.Sunday:
                        return 6;
                    default:
                        return 0;
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ciPrevCulture;
            }
        }

        public bool bIsWeekendOrHoliday(DateTime dt)
        {
            if (bIsWeekendDay(dt) || bIsHoliday(dt))
            {
                return true;
            }
            return false;
        }

        public bool bIsWorkingDay(DateTime dt)
        {
            if (bIsWeekendOrHoliday(dt))
            {
                return false;
            }
            return true;
        }

        public DateTime GetDateTimeInFutureFromWrkdayCount(double _dblWorkingDays, int _iAdditionalDays)
        {
            DateTime pvm;
            int iAdvancedDaysCount = 0;
            // The walk starts at DateTime.Now and keeps its time of day. It moves one day at a
            // time and counts only days that are neither weekend nor holiday, so the additional
            // days also skip non-working days.
            pvm = DateTime.Now;

            // With fewer than one additional day and less than half a working day, the loop is
            // skipped and the current moment is returned unchanged.
            if (!(_iAdditionalDays < 1 && _dblWorkingDays < 0.5))  // OR
            {
                // (int)(x + 0.5) rounds halves up for positive counts: 2.4 gives 2 and 2.5 gives
                // 3. Starting on a Friday with 1.0 and 0, Saturday and Sunday are skipped and the
                // next Monday is returned, unless it is a holiday.
                while (iAdvancedDaysCount < ((int)(_dblWorkingDays + 0.5) + _iAdditionalDays))
                {
                    pvm = pvm.AddDays(1);
                    if (!bIsWeekendOrHoliday(pvm))
                    {
                        iAdvancedDaysCount++;
                    }
                }
            }
            return pvm;
        }

        public string GetStrDateInFutureFromWrkdayCount(double _dblWorkingDays, int _iAdditionalDays)
        {
            return GetDateTimeInFutureFromWrkdayCount(_dblWorkingDays, _iAdditionalDays).ToString("yyyy-MM-dd");
        }

        protected void GetDayLengthPeriodAux(DateTime dtRefTime, int iDayLength, int iPeriodCount,
             out DateTime dtPeriodStart, out DateTime dtPeriodEnd, bool bCalendarPeriods)
        {
            if (bCalendarPeriods)
            {
                DateTime dtRangeStart = dtRefTime;
                // A 7-day period moves back to Monday. Periods of 14 and 28 days move a further 7
                // or 21 days back, so a Wednesday reference with 14 starts on the Monday of the
                // previous week.
                if (iDayLength > 6) // if WEEKLY (7 day) or LONGER period, adjust to period start in ref time
                {
                    dtRangeStart = dtRefTime.AddDays(-1 * GetDayOfWeekIndex(dtRefTime));
                    if (iDayLength > 7)
                    {   // overwrite above if 2 weeks or 4 weeks
                        dtRangeStart = dtRangeStart.AddDays(-1 * (iDayLength - 7));
                    }
                }
                // set period to start at 00:00:00
                TimeSpan tsTempTimeOfDay = dtRangeStart.TimeOfDay;
                // Subtracting all but 0.001 seconds leaves the start about a millisecond after
                // midnight. Times under one second are left unchanged.
                if (tsTempTimeOfDay.TotalSeconds >= 1)
                {
                    dtRangeStart = dtRangeStart.AddSeconds(-1 * (tsTempTimeOfDay.TotalSeconds - 0.001));
                }

                // A negative iPeriodCount selects earlier periods. For Week with -1 from a
                // Wednesday, the period starts on the previous Monday and ends one second before
                // this week's Monday.
                dtPeriodStart = dtRangeStart.AddDays(iDayLength * iPeriodCount);
                if (iPeriodCount == 0) // this period has not ended yet
                {
                    // The current period (count 0) runs only up to the reference time, not to its
                    // calendar end.
                    dtPeriodEnd = dtRefTime;
                }
                else
                {
                    dtPeriodEnd = dtPeriodStart.AddDays(iDayLength).AddSeconds(-1);
                }
            }
            else
            {
                // Rolling mode ignores calendar boundaries. Day with count 0 gives the 24 hours
                // that end one second before dtRefTime.
                dtPeriodStart = dtRefTime.AddDays(iDayLength * (iPeriodCount - 1));
                dtPeriodEnd = dtRefTime.AddDays(iDayLength * iPeriodCount).AddSeconds(-1);
            }
        }

        public void GetPeriodStartAndEnd(DateTime dtRefTime, enumTimePeriod ePeriod,
             int iPeriodStartBackDiffCount, out DateTime dtPeriodStart, out DateTime dtPeriodEnd, bool bCalendarPeriods)
        {
            dtRefTime.AddDays(-1 * dtRefTime.Day);
            // These defaults remain only for an ePeriod value outside the enum's six cases.
            dtPeriodStart = DateTime.MinValue;
            dtPeriodEnd = dtRefTime;
            switch (ePeriod)
            {
                case enumTimePeriod.Day:
                    GetDayLengthPeriodAux(dtRefTime, 1, iPeriodStartBackDiffCount, out dtPeriodStart, out dtPeriodEnd, bCalendarPeriods);
                    break;
                case enumTimePeriod.Week:
                    GetDayLengthPeriodAux(dtRefTime, 7, iPeriodStartBackDiffCount, out dtPeriodStart, out dtPeriodEnd, bCalendarPeriods);
                    break;
                case enumTimePeriod.BiWeek:
                    GetDayLengthPeriodAux(dtRefTime, 14, iPeriodStartBackDiffCount, out dtPeriodStart, out dtPeriodEnd, bCalendarPeriods);
                    break;
                case enumTimePeriod.FourWeeks:
                    GetDayLengthPeriodAux(dtRefTime, 28, iPeriodStartBackDiffCount, out dtPeriodStart, out dtPeriodEnd, bCalendarPeriods);
                    break;
                case enumTimePeriod.Month:
                    // Both ends come from the same shifted month: the start is on its day 1 and
                    // the end is on its last day.
                    dtPeriodStart = GetDiffCalMonthDate(dtRefTime, iPeriodStartBackDiffCount, false);
                    dtPeriodEnd = GetDiffCalMonthDate(dtRefTime, iPeriodStartBackDiffCount, true);
                    break;
                case enumTimePeriod.Quarter:
                    dtPeriodStart = GetDiffCalMonthDate(dtRefTime, iPeriodStartBackDiffCount * 3, false);
                    dtPeriodEnd = GetDiffCalMonthDate(dtRefTime, iPeriodStartBackDiffCount * 3, true);
                    break;
            }

        }

        public DateTime GetDiffCalMonthDate(DateTime dtRef, int nMonthDiff, bool bLastDayOfMonth)
        {
            DateTime dtRetDate = dtRef;
            // first in wrkref month
            if (dtRetDate.Day != 15)
            {
                // Anchoring on the 15th keeps AddMonths from clamping a day such as 31 to the end
                // of a shorter month, since every month has a 15th.
                dtRetDate = dtRetDate.AddDays(-1 * (dtRetDate.Day - 15));
            }
            dtRetDate = dtRetDate.AddMonths(nMonthDiff);
            if (bLastDayOfMonth)
            {
                if (dtRetDate.Day != DateTime.DaysInMonth(dtRetDate.Year, dtRetDate.Month))
                {
                    // Adds the missing days to reach DaysInMonth. For example, from the 15th of a
                    // 30-day month it adds 15 days.
                    dtRetDate = dtRetDate.AddDays(DateTime.DaysInMonth(dtRetDate.Year, dtRetDate.Month) - dtRetDate.Day);
                }
                // set HH:MM:SS to be right!
                TimeSpan tsTempTimeOfDay = dtRetDate.TimeOfDay;
                if (tsTempTimeOfDay.TotalSeconds < (iSecondsPerDay - 1))    // 'almost' there - just little less that end. No need for math if OK
                {
                    // Moves the time forward to 23:59:59 unless it is already at or past that
                    // second.
                    dtRetDate = dtRetDate.AddSeconds(iSecondsPerDay - 1 - tsTempTimeOfDay.TotalSeconds);
                }
            }
            else
            {
                if (dtRetDate.Day > 1)
                {
                    dtRetDate = dtRetDate.AddDays(-1 * (dtRetDate.Day - 1));
                }
                // set HH:MM:SS to be right!
                TimeSpan tsTempTimeOfDay = dtRetDate.TimeOfDay;
                if (tsTempTimeOfDay.TotalSeconds > 0)    // 'almost' there - just little less that end. No need for math if OK
                {
                    // Any positive time of day becomes 00:00:01, while a time of exactly midnight
                    // stays 00:00:00.
                    dtRetDate = dtRetDate.AddSeconds(-1 * (tsTempTimeOfDay.TotalSeconds - 1));
                }
            }
            return dtRetDate;
        }


        public bool bIsTheSameDay(DateTime dtEalier, DateTime dtLater)
        {
            // Compares only the calendar date, so times of day and the order of the arguments make
            // no difference.
            if (dtEalier.Year == dtLater.Year && dtEalier.Month == dtLater.Month &&
                     dtEalier.Day == dtLater.Day)
            {
                return true;
            }
            return false;
        }


        public double GetNonWorkingDaysBetween(DateTime dtEarlier, DateTime dtLater)
        {
            double dblRetVal = 0;
            TimeSpan t1 = dtLater.Subtract(dtEarlier);
            DateTime dtCheckedDate;
            TimeSpan tDiffLater = dtEarlier.Subtract(DateTime.MinValue);    // to get only days into variable
            TimeSpan tDiffEarlier = dtLater.Subtract(DateTime.MinValue);    // to get only days into variable

            // Subtracts whole days counted from MinValue, so this counts calendar-day boundaries
            // crossed, not 24-hour spans. Friday 23:00 to Saturday 01:00 gives 1, and both days
            // are checked.
            int iDaysToCheck = (int)tDiffEarlier.TotalDays - (int)tDiffLater.TotalDays;

            for (int iDayDiff = 0; iDayDiff <= iDaysToCheck; iDayDiff++)
            {
                dtCheckedDate = dtEarlier.AddDays(iDayDiff);
                if (!bIsWorkingDay(dtCheckedDate))
                {
                    // NON-working day
                    if (bIsTheSameDay(dtEarlier, dtLater))
                    {
                        // When both instants fall on one non-working day, the loop runs once and
                        // the result is their whole span.
                        TimeSpan t3 = dtLater.Subtract(dtEarlier);
                        dblRetVal = t3.TotalDays;
                    }
                    else if (bIsTheSameDay(dtCheckedDate, dtEarlier))
                    {
                        // ex 19.10.2012 14:17:34 diff 12.00.00 from (!) 16.10.2012 08:53:12 
                        dblRetVal = dblRetVal + (1 - dtEarlier.TimeOfDay.TotalDays);
                    }
                    else if (bIsTheSameDay(dtCheckedDate, dtLater))
                    {
                        // The earlier instant's own day adds only the part after its time, so
                        // Saturday 12:00 gives 0.5. The later instant's day adds only the part
                        // before its time.
                        dblRetVal = dblRetVal + dtLater.TimeOfDay.TotalDays;
                    }
                    else
                    {
                        // Whole days between the two ends count 1 each. Saturday 12:00 to Monday
                        // 06:00 gives 0.5 + 1 = 1.5, because Monday is a working day.
                        dblRetVal = dblRetVal + 1;
                    }
                }
            }

            return dblRetVal;
        }

    }

    /// <summary>
    /// Adds no members beyond EventArgs.
    /// </summary>
    public class ElapsedEventArgs : EventArgs
    {
        public ElapsedEventArgs()
        {
        }
    }
}
