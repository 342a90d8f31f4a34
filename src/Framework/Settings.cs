/*
 * Holds process-wide static display settings that other code reads when formatting values. It also
 * names units and handicap modes and converts rally distances. The unit defaults start at the
 * first enum member, Metric.
 */
using System;

namespace SelnoRa.Framework
{
    public static class Settings
    {
        public enum SpeedUnits { Metric, Knots }
        public enum LengthUnits { Metric, Feet }
        public enum Handicap { none, tcc, rating }

        public static SpeedUnits DefaultSpeedUnits { get; set; }
        public static LengthUnits DefaultLengthUnits { get; set; }
        /// <summary>
        /// Any setting other than Metric gives "knots".
        /// </summary>
        public static string DefaultSpeedUnitsName { get { return DefaultSpeedUnits == SpeedUnits.Metric ? "km/h" : "knots"; } }
        public static string DefaultLengthUnitsName { get { return DefaultLengthUnits == LengthUnits.Metric ? "m" : "ft"; } }

        public static string GetHandicapModeName(Handicap mode)
        {
            switch (mode)
            {
                case Handicap.tcc: return "TCC";
                case Handicap.rating: return "Rating";
                // This covers Handicap.none and any undefined value cast to the enum.
                default: return "None";
            }
        }

        /// <summary>Rally distances are in nautical miles.</summary>
        public static class Rally
        {
            public static string LengthUnitsName { get { return "nm"; } }
            /// <summary>
            /// There are 1852 metres to a nautical mile, so 3704 m gives 2.0 nm.
            /// </summary>
            public static double LengthFromMeter(double metres) { return metres / 1852.0; }
            public static bool ShowTimeMs { get; set; }
        }
    }
}
