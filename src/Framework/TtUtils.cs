using System;

namespace SelnoRa.Framework
{
    public static class TtUtils
    {
        public static double LocalizedSpeed(double kmh) { throw new NotImplementedException(); }
        public static double LocalizedDistance(double metres) { throw new NotImplementedException(); }
    }

    public static class DateUtils
    {
        public static TimeSpan GetTimeOfDay(DateTime time) { throw new NotImplementedException(); }
        public static DateTime AddTimeSpan(DateTime time, TimeSpan span) { throw new NotImplementedException(); }
        public static string UtcToStringWithMs(DateTime utc) { throw new NotImplementedException(); }
    }
}
