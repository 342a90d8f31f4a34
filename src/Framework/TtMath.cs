using System;
using System.Globalization;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Navigation maths and number formats shared by the model and the reports.
    /// Angles are in degrees, distances in metres.
    /// </summary>
    public static class TtMath
    {
        private const double EarthRadius = 6371000.0;

        private static readonly string[] PointNames =
        {
            "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
            "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"
        };

        public static NumberFormatInfo NumberFormat { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        /// <summary>The nearest of the 16 compass points, e.g. 225 gives "SW".</summary>
        public static string BearingName(int bearing)
        {
            int b = (bearing % 360 + 360) % 360;
            return PointNames[(b * 2 + 22) / 45 % 16];
        }

        /// <summary>Degrees and decimal minutes, e.g. "50°47.123'N".</summary>
        public static string FormatLatitude(double lat) { return FormatDegrees(lat, 2, 'N', 'S'); }

        /// <summary>Degrees and decimal minutes, e.g. "001°18.000'W".</summary>
        public static string FormatLongitude(double lon) { return FormatDegrees(lon, 3, 'E', 'W'); }

        public static string FormatLatitudeForReport(double lat) { return FormatLatitude(lat); }
        public static string FormatLongitudeForReport(double lon) { return FormatLongitude(lon); }

        /// <summary>True bearing (0..360) from point 1 to point 2.</summary>
        public static double ComputeAngle(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = ToRadians(lat1), p2 = ToRadians(lat2), dl = ToRadians(lon2 - lon1);
            double y = Math.Sin(dl) * Math.Cos(p2);
            double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl);
            return AddAngles(Math.Atan2(y, x) * 180.0 / Math.PI, 0);
        }

        /// <summary>Great-circle (haversine) distance in metres.</summary>
        public static double ComputeDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double dp = ToRadians(lat2 - lat1), dl = ToRadians(lon2 - lon1);
            double h = Math.Sin(dp / 2) * Math.Sin(dp / 2) +
                Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
            return 2 * EarthRadius * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        /// <summary>The sum of two angles, kept in 0..360.</summary>
        public static double AddAngles(double a, double b)
        {
            double sum = (a + b) % 360.0;
            return sum < 0 ? sum + 360.0 : sum;
        }

        /// <summary>The signed turn from a to b, in -180..180.</summary>
        public static double Veer(double a, double b)
        {
            double d = AddAngles(b, -a);
            return d > 180.0 ? d - 360.0 : d;
        }

        /// <summary>The part of the speed made good along a direction angle degrees off the heading.</summary>
        public static double Vmg(double speed, double angle) { return speed * Math.Cos(ToRadians(angle)); }

        public static double SpeedKnots(double kmh) { return kmh / 1.852; }
        public static double SpeedKmh(double knots) { return knots * 1.852; }

        private static double ToRadians(double degrees) { return degrees * Math.PI / 180.0; }

        private static string FormatDegrees(double value, int degreeDigits, char positive, char negative)
        {
            long thousandths = (long)Math.Round(Math.Abs(value) * 60000.0);
            return string.Format(CultureInfo.InvariantCulture, "{0}°{1:00.000}'{2}",
                (thousandths / 60000).ToString(new string('0', degreeDigits)),
                (thousandths % 60000) / 1000.0, value < 0 ? negative : positive);
        }
    }
}
