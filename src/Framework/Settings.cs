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
        public static string DefaultSpeedUnitsName { get { throw new NotImplementedException(); } }
        public static string DefaultLengthUnitsName { get { throw new NotImplementedException(); } }
        public static string GetHandicapModeName(Handicap mode) { throw new NotImplementedException(); }

        public static class Rally
        {
            public static string LengthUnitsName { get { throw new NotImplementedException(); } }
            public static double LengthFromMeter(double metres) { throw new NotImplementedException(); }
            public static bool ShowTimeMs { get; set; }
        }
    }
}
