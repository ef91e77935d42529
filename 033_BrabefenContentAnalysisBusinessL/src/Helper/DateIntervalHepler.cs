/*
 * Turns a DatesInterval choice into a (start, end) pair for filtering, with one private helper per
 * interval, each reading the current UTC date on its own. Weeks run Sunday to Saturday; month and
 * last-week ranges end at midnight of their last day, while the current week ends at its last
 * second.
 */
using Brabefen.ContentAnalysis.Common;
using System;

namespace Brabefen.ContentAnalysis.BusinessLogic.Helper
{
    public static class DateIntervalHepler
    {
        public static Tuple<DateTime, DateTime> GetDatesBasedOnFilter(DatesInterval selectedDate)
        {
            switch (selectedDate)
            {
                case DatesInterval.LastMonth:
                    return GetLastMonthDates();
                case DatesInterval.LastWeek:
                    return GetLastWeekDates();
                case DatesInterval.ThisMonth:
                    return GetCurrentMonthDates();
                case DatesInterval.ThisWeek:
                    return GetCurrentWeekDates();
                // Any other value, including one outside the named cases, falls back to the
                // open-ended default range.
                default:
                    return GetDefaultDates();
            }
        }

        /// <summary>
        /// Sets the filter dates to the last month
        /// </summary>
        private static Tuple<DateTime, DateTime> GetLastMonthDates()
        {
            DateTime now = DateTime.UtcNow.Date;
            DateTime firstDateOfCurrentMonth = new DateTime(now.Year, now.Month, 1);
            // In January AddMonths(-1) rolls back to December of last year, and AddDays(-1) from
            // the first of this month gives last month's final day whatever its length.
            DateTime startDate = firstDateOfCurrentMonth.AddMonths(-1);
            DateTime endDate = firstDateOfCurrentMonth.AddDays(-1);

            return new Tuple<DateTime, DateTime>(startDate, endDate);
        }

        /// <summary>
        /// Sets the filter dates to the last week
        /// </summary>
        private static Tuple<DateTime, DateTime> GetLastWeekDates()
        {
            DayOfWeek weekStartOn = DayOfWeek.Sunday;
            var date = DateTime.UtcNow.Date;
            // Steps back at most six days to the latest Sunday, or none when today is Sunday; from
            // a Wednesday it goes back three, and the range becomes the Sunday and Saturday before
            // that Sunday.
            while (date.DayOfWeek != weekStartOn)
                date = date.AddDays(-1);

            DateTime startDate = date.AddDays(-7);
            DateTime endDate = date.AddDays(-1);

            return new Tuple<DateTime, DateTime>(startDate, endDate);
        }

        /// <summary>
        /// Sets the filter dates to the current month.
        /// </summary>
        private static Tuple<DateTime, DateTime> GetCurrentMonthDates()
        {
            DateTime today = DateTime.UtcNow.Date;
            var daysInCurrentMonth = DateTime.DaysInMonth(today.Year, today.Month);
            DateTime startDate = new DateTime(today.Year, today.Month, 1);
            DateTime endDate = new DateTime(today.Year, today.Month, daysInCurrentMonth);

            return new Tuple<DateTime, DateTime>(startDate, endDate);
        }

        /// <summary>
        /// Sets the filter dates to the current week.
        /// </summary>
        private static Tuple<DateTime, DateTime> GetCurrentWeekDates()
        {
            DateTime today = DateTime.UtcNow.Date;
            // DayOfWeek counts Sunday as 0 through Saturday as 6, so a Thursday (4) steps back
            // four days to this week's Sunday.
            DateTime startDate = today.AddDays(-(int)today.DayOfWeek);
            DateTime endDate = startDate.AddDays(7).AddSeconds(-1);

            return new Tuple<DateTime, DateTime>(startDate, endDate);
        }

        /// <summary>
        /// Sets the filter dates to their default values.
        /// </summary>
        private static Tuple<DateTime, DateTime> GetDefaultDates()
        {
            // Start is a fixed early date with unspecified kind, and end keeps the current UTC
            // time of day rather than a date boundary.
            DateTime startDate = new DateTime(1900, 1, 1, 00, 00, 00);
            DateTime endDate = DateTime.UtcNow;

            return new Tuple<DateTime, DateTime>(startDate, endDate);
        }

    }
}
