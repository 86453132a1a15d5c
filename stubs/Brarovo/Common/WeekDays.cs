// Stand-in for the maker's shared weekday helpers (Brarovo.Common, Brarovo.Common.Localization).
using System;
using System.Globalization;

namespace Brarovo.Common
{
    /// <summary>
    /// A day of the week.
    /// </summary>
    public sealed class WeekDays
    {
        private WeekDays(DayOfWeek dayOfWeek)
        {
            DayOfWeek = dayOfWeek;
        }

        public DayOfWeek DayOfWeek { get; }

        public static WeekDays FromDayOfWeek(DayOfWeek dayOfWeek) => new WeekDays(dayOfWeek);
    }

    /// <summary>
    /// Numbers the days of the week from Monday (0) to Sunday (6), the order of the bits in a week map.
    /// </summary>
    public static class DayOfWeekExtensions
    {
        public static int GetDayOfWeekNumber(this DayOfWeek dayOfWeek) => ((int)dayOfWeek + 6) % 7;

        public static DayOfWeek GetDayOfWeek(this int dayOfWeekNumber) => (DayOfWeek)((dayOfWeekNumber + 1) % 7);
    }
}

namespace Brarovo.Common.Localization
{
    public static class WeekDaysLocalization
    {
        public static string GetLocalShortName(this WeekDays day) =>
            CultureInfo.CurrentUICulture.DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek);
    }
}
