using System;
using System.Collections.Generic;

namespace SelnoRa.Model
{
    public class Track
    {
        internal Track(TrackData owner, List<LogRecord> fixes) { throw new NotImplementedException(); }
        /// <summary>The boat whose track this is (its list, event data and fleet).</summary>
        internal TrackData Owner { get { throw new NotImplementedException(); } }
        /// <summary>Index of the last fix at or before utc; FirstIndex when all are later.</summary>
        internal int IndexAt(DateTime utc) { throw new NotImplementedException(); }
        public LogRecord this[int index] { get { throw new NotImplementedException(); } }
        public int Count { get { throw new NotImplementedException(); } }
        public int FirstIndex { get { throw new NotImplementedException(); } }
        public int LastIndex { get { throw new NotImplementedException(); } }
        public LogRecord CurrentRecord { get { throw new NotImplementedException(); } }
        public LogRecord LastRecord { get { throw new NotImplementedException(); } }
        public void Navigate(int index) { throw new NotImplementedException(); }
        public void GotoTime(DateTime utc) { throw new NotImplementedException(); }
        public Legs Legs { get { throw new NotImplementedException(); } }
        public int GetLeg(int index) { throw new NotImplementedException(); }
        public LogTotals GetLegTotals(int leg) { throw new NotImplementedException(); }
        public static string GetLegName(int legCount, int leg) { throw new NotImplementedException(); }
    }

    public class Legs
    {
        public int this[int index] { get { throw new NotImplementedException(); } }
        public int Count { get { throw new NotImplementedException(); } }
        public int NextLeg { get { throw new NotImplementedException(); } }
        public int firstLeg { get { throw new NotImplementedException(); } }
        public int lastLeg { get { throw new NotImplementedException(); } }
    }

    public class LogRecord
    {
        public enum Total { LegTack }

        public DateTime utc;
        public double lat;
        public double lon;
        /// <summary>Custom stat values of this fix, by StatDef.Key.</summary>
        internal Dictionary<string, double> Stats = new Dictionary<string, double>();
        public double DistanceToFinish { get { throw new NotImplementedException(); } }
        public LogTotals GetTotals(Total kind) { throw new NotImplementedException(); }
    }

    public class LogTotals
    {
        public enum Tack { Port, Starboard }
        public enum Aspect { Upwind, Reach, Downwind }

        public double Distance { get; set; }
        public double DirectDistance { get; set; }
        public TimeSpan Time { get; set; }
        public double SpeedKmh { get; set; }
        public double MinSpeedKmh { get; set; }
        public double MaxSpeedKmh { get; set; }
        public double VmgKmh { get; set; }
        public double Bearing { get; set; }
        public double PortDeviation { get; set; }
        public double StbdDeviation { get; set; }
        public Tack SailingTack { get; set; }
        public Aspect SailingAspect { get; set; }
        public bool IsComplete { get; set; }
        public string AspectString() { throw new NotImplementedException(); }
        public double GetCustomTotal(string key) { throw new NotImplementedException(); }
    }
}
