#if NETFRAMEWORK
namespace System.Globalization
{
    /// <summary>ISO 8601 weeks, which net48 lacks (Analyzer.Periods, PayCalc).</summary>
    internal static class ISOWeek
    {
        public static int GetWeekOfYear(DateTime d)
        {
            int w = (d.DayOfYear - ((int)d.DayOfWeek + 6) % 7 + 9) / 7;
            if (w < 1) return GetWeeksInYear(d.Year - 1);
            return w > GetWeeksInYear(d.Year) ? 1 : w;
        }

        public static int GetYear(DateTime d)
        {
            int w = (d.DayOfYear - ((int)d.DayOfWeek + 6) % 7 + 9) / 7;
            return w < 1 ? d.Year - 1 : w > GetWeeksInYear(d.Year) ? d.Year + 1 : d.Year;
        }

        static int GetWeeksInYear(int y)
        {
            static int P(int y) => (y + y / 4 - y / 100 + y / 400) % 7;
            return P(y) == 4 || P(y - 1) == 3 ? 53 : 52;
        }
    }
}

namespace TachoCore
{
    internal static class DateTimeCompat
    {
        extension(DateTime)
        {
            /// <summary>DateTime.UnixEpoch, which net48 lacks (DddParser).</summary>
            public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
#endif
