using System;
using System.Globalization;

namespace SelnoRa.Framework
{
    /// <summary>
    /// Navigation maths and number formats shared by the model and the reports.
    /// </summary>
    public static class TtMath
    {
        public static NumberFormatInfo NumberFormat { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        public static string BearingName(int bearing) { throw new NotImplementedException(); }
        public static string FormatLatitude(double lat) { throw new NotImplementedException(); }
        public static string FormatLongitude(double lon) { throw new NotImplementedException(); }
        public static string FormatLatitudeForReport(double lat) { throw new NotImplementedException(); }
        public static string FormatLongitudeForReport(double lon) { throw new NotImplementedException(); }
        public static double ComputeAngle(double lat1, double lon1, double lat2, double lon2) { throw new NotImplementedException(); }
        public static double ComputeDistance(double lat1, double lon1, double lat2, double lon2) { throw new NotImplementedException(); }
        public static double AddAngles(double a, double b) { throw new NotImplementedException(); }
        public static double Veer(double a, double b) { throw new NotImplementedException(); }
        public static double Vmg(double speed, double angle) { throw new NotImplementedException(); }
        public static double SpeedKnots(double kmh) { throw new NotImplementedException(); }
        public static double SpeedKmh(double knots) { throw new NotImplementedException(); }
    }
}
