/*
 * Holds an estimated wind bearing and a speed in km/h, both -1 until set, and a track centre
 * latitude and longitude.
 */
using System;

namespace SelnoRa.Model
{
    public class WindData
    {
        public struct WindEntry
        {
            public double Bearing;
            public double SpeedKmh;
        }

        public int EstimatedBearing { get; set; } = -1;
        public double SpeedKmh { get; set; } = -1;
    }

    public class TrackBounds
    {
        public double CenterLat { get; set; }
        public double CenterLon { get; set; }
    }
}
