/*
 * Static date helpers anchored on DateTime.Today, used to pick reporting periods. They give period
 * starts (year, month, week, four years back) and small functions that shift or extend a start
 * date, plus cron strings for sync schedules, of which the worker reads the daily and debug ones.
 */
using System;

namespace velveLin
{
    internal static class DateHelpers
    {
        public const string MonthlyCronExpression = "0 0 1 * *";
        public const string WeeklyCronExpression = "0 0 8-31 * SUN";
        public const string DailyCronExpression = "0 0 * * *";
        public const string DebugCronExpression = "*/1 * * * *";

        public static DateTime FourYearsAgo
        {
            get
            {
                // Start of the month four years back: on the 15th, AddDays(-14) moves to the 1st.
                return DateTime.Today.AddYears(-4).AddDays(-DateTime.Today.Day + 1);
            }
        }

        public static bool IsFirstWeekOfMonth => DateTime.Today.Day < 8;

        public static DateTime FirstDayOfYear() => new(DateTime.Today.Year, 1, 1);

        public static DateTime FirstDayOfYear(DayOfWeek dayOfWeek)
        {
            var date = FirstDayOfYear();
            // C# remainder keeps the sign, so this steps back 0 to 6 days. If January 1 is
            // Wednesday (3) and Sunday (0) is wanted, -(7+3)%7 = -3, giving the Sunday before.
            return date.AddDays(-(7 + (date.DayOfWeek - dayOfWeek)) % 7);
        }

        public static DateTime FirstDayOfMonth
        {
            get
            {
                return DateTime.Today.AddDays(-DateTime.Today.Day + 1);
            }
        }

        public static DateTime FirstDayOfWeek
        {
            get
            {
                // Sunday counts as 0, so weeks start on Sunday.
                return DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
            }
        }

        public static DateTime Yesterday => DateTime.Today.AddDays(-1);

        public static Func<DateTime, DateTime> NextMonth => d => d.AddMonths(1);

        public static Func<DateTime, DateTime> NextWeek => d => d.AddDays(7);

        /// <summary>
        /// Applied to FirstDayOfMonth this yields today.
        /// </summary>
        public static Func<DateTime, DateTime> MonthToDate => d => d.AddDays(DateTime.Today.Day - 1);

        public static Func<DateTime, DateTime> WeekToDate => d => d.AddDays((int)DateTime.Today.DayOfWeek);
    }
}
