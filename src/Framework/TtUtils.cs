using System;
using System.Globalization;

namespace SelnoRa.Framework
{
    public static class TtUtils
    {
        /// <summary>A speed in km/h given in Settings' default speed units.</summary>
        public static double LocalizedSpeed(double kmh)
        {
            return Settings.DefaultSpeedUnits == Settings.SpeedUnits.Metric ? kmh : TtMath.SpeedKnots(kmh);
        }

        /// <summary>A length in metres given in Settings' default length units.</summary>
        public static double LocalizedDistance(double metres)
        {
            return Settings.DefaultLengthUnits == Settings.LengthUnits.Metric ? metres : metres / 0.3048;
        }
    }

    public static class DateUtils
    {
        public static TimeSpan GetTimeOfDay(DateTime time) { return time.TimeOfDay; }
        public static DateTime AddTimeSpan(DateTime time, TimeSpan span) { return time + span; }

        /// <summary>The local time of a UTC time, e.g. "10:05:30.250".</summary>
        public static string UtcToStringWithMs(DateTime utc)
        {
            return utc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
