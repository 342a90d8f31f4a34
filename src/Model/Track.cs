using System;
using System.Collections.Generic;
using System.Linq;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    public class Track
    {
        /// <summary>A boundary is the first fix (after the previous one) within this many metres of its mark or line.</summary>
        internal const double MarkRadius = 50.0;

        private readonly TrackData _owner;
        private readonly List<LogRecord> _fixes;
        private int _current;
        private DateTime? _gotoUtc;
        private Legs _legs;
        private string _legsKey;

        internal Track(TrackData owner, List<LogRecord> fixes)
        {
            _owner = owner;
            _fixes = fixes;
            _current = fixes.Count - 1;
            for (int i = 0; i < fixes.Count; i++)
            {
                fixes[i].Track = this;
                fixes[i].Index = i;
            }
        }

        /// <summary>The boat whose track this is (its list, event data and fleet).</summary>
        internal TrackData Owner { get { return _owner; } }

        /// <summary>Index of the last fix at or before utc; FirstIndex when all are later.</summary>
        internal int IndexAt(DateTime utc)
        {
            int i = LastIndex;
            while (i > FirstIndex && _fixes[i].utc > utc) i--;
            return i;
        }

        public LogRecord this[int index] { get { return _fixes[index]; } }
        public int Count { get { return _fixes.Count; } }
        public int FirstIndex { get { return 0; } }
        public int LastIndex { get { return _fixes.Count - 1; } }
        public LogRecord CurrentRecord { get { return _fixes[_current]; } }
        public LogRecord LastRecord { get { return _fixes[LastIndex]; } }

        /// <summary>Moves the current fix, telling the list when it changes.</summary>
        public void Navigate(int index)
        {
            if (_gotoUtc != null) { _gotoUtc = null; _owner.List.InvalidatePlacings(); }
            if (index == _current) return;
            int old = _current;
            _current = index;
            _owner.List.OnTrackNavigation(_owner, old, GetLeg(old), (int)TackAt(old), GetLeg(index), (int)TackAt(index));
        }

        public void GotoTime(DateTime utc) { Navigate(IndexAt(utc)); _gotoUtc = utc; _owner.List.InvalidatePlacings(); }

        /// <summary>The time GotoTime went to, until the next move; else the current fix's time.</summary>
        internal DateTime CurrentUtc { get { return _gotoUtc ?? CurrentRecord.utc; } }

        /// <summary>
        /// The boundaries, found again when the course, its marks or the start time change.
        /// </summary>
        public Legs Legs
        {
            get
            {
                EventData ed = _owner.List.EventData;
                List<double[]> cycle = Cycle(ed);
                string key = cycle == null ? "" : ed.Type + " " + Start(ed).Ticks + " " + _fixes.Count + " "
                    + string.Join(" ", cycle.Select(t => string.Join(",", t)));
                if (_legs == null || key != _legsKey)
                {
                    _legs = FindLegs(ed, cycle);
                    _legsKey = key;
                }
                return _legs;
            }
        }

        /// <summary>The number of boundaries at or before index.</summary>
        public int GetLeg(int index) { return Legs.LegOf(index); }

        /// <summary>Totals from the boundary that begins the leg to the one that ends it (or the last fix).</summary>
        public LogTotals GetLegTotals(int leg)
        {
            Legs legs = Legs;
            int from = leg == 0 ? FirstIndex : legs[leg - 1];
            return Totals(from, leg < legs.Count ? legs[leg] : LastIndex);
        }

        public static string GetLegName(int legCount, int leg)
        {
            if (leg == 0) return "Start";
            return leg == legCount ? "Finish" : "Leg " + leg;
        }

        private DateTime Start(EventData ed) { return ed.GetStartTime(_owner.Trackee.Fleet); }

        /// <summary>
        /// One pass of the boat's course as line segments (latA, lonA, latB, lonB; a mark is a
        /// segment of no length): start, the course marks, finish. Null when a mark is missing.
        /// </summary>
        private List<double[]> Cycle(EventData ed)
        {
            if (ed == null) return null;
            var marks = new List<CourseMark> { ed.Start };
            marks.AddRange(ed.GetCourse(_owner.Trackee.Fleet).Select(ed.GetMark));
            marks.Add(ed.Finish);
            if (marks.Contains(null)) return null;
            return marks.Select(m => m is GateMark g
                ? new[] { g.GateA.Lat, g.GateA.Lon, g.GateB.Lat, g.GateB.Lon }
                : new[] { m.Lat, m.Lon, m.Lat, m.Lon }).ToList();
        }

        /// <summary>The segment that ends leg k (0: the start line, see EventData.PathIndex); null past the finish.</summary>
        internal double[] Target(int k)
        {
            EventData ed = _owner.List.EventData;
            List<double[]> cycle = Cycle(ed);
            if (cycle == null) return null;
            k = ed.PathIndex(k, cycle.Count - 2, Legs);
            return k < cycle.Count ? cycle[k] : null;
        }

        /// <summary>
        /// Boundary 0 is the first fix at or after the fleet's start time within MarkRadius of the
        /// start line; each next one the first later fix within MarkRadius of the next mark, and
        /// after the last mark the finish line, which ends the search. In Training the marks go
        /// round and round: at the end of each lap the first fix near the finish line (a tie goes
        /// to it) or the first mark decides between finishing and the next lap.
        /// </summary>
        private Legs FindLegs(EventData ed, List<double[]> cycle)
        {
            var found = new List<int>();
            if (cycle == null) return new Legs(found, false);
            DateTime start = Start(ed);
            int n = cycle.Count - 2;
            bool laps = ed.Type == EventData.EventType.Training && n > 0;
            for (int i = 0; i < _fixes.Count; i++)
            {
                if (_fixes[i].utc < start) continue;
                int k = found.Count;
                bool finishNext = laps ? k > 1 && (k - 1) % n == 0 : k == n + 1;
                if (finishNext && _fixes[i].DistanceTo(cycle[n + 1]) <= MarkRadius)
                {
                    found.Add(i);
                    return new Legs(found, true);
                }
                if ((laps || !finishNext) && _fixes[i].DistanceTo(cycle[k == 0 ? 0 : (k - 1) % n + 1]) <= MarkRadius)
                    found.Add(i);
            }
            return new Legs(found, false);
        }

        /// <summary>The tack of the step from fix index to the next (the last fix: the step to it); Port with unknown wind.</summary>
        internal LogTotals.Tack TackAt(int index)
        {
            int wind = _owner.List.EventData.Wind.EstimatedBearing;
            int i = Math.Min(index + 1, LastIndex);
            if (wind < 0 || i < 1) return LogTotals.Tack.Port;
            double bearing = TtMath.ComputeAngle(_fixes[i - 1].lat, _fixes[i - 1].lon, _fixes[i].lat, _fixes[i].lon);
            return TackOf(TtMath.Veer(bearing, wind));
        }

        /// <summary>Port when the wind comes over the port side (the wind veers left of the bearing).</summary>
        private static LogTotals.Tack TackOf(double veer)
        {
            return veer < 0 ? LogTotals.Tack.Port : LogTotals.Tack.Starboard;
        }

        /// <summary>True when fixes a and b are in the same leg and on the same tack.</summary>
        internal bool SameRun(Legs legs, int a, int b)
        {
            return legs.LegOf(a) == legs.LegOf(b) && TackAt(a) == TackAt(b);
        }

        /// <summary>Totals over the fixes from index a to index b.</summary>
        internal LogTotals Totals(int a, int b)
        {
            LogRecord first = _fixes[a], last = _fixes[b];
            double seconds = (last.utc - first.utc).TotalSeconds;
            var t = new LogTotals
            {
                DirectDistance = TtMath.ComputeDistance(first.lat, first.lon, last.lat, last.lon),
                Time = last.utc - first.utc,
                Bearing = TtMath.ComputeAngle(first.lat, first.lon, last.lat, last.lon),
                Records = _fixes.GetRange(a, b - a + 1),
            };
            var speeds = new List<double>();
            for (int i = a + 1; i <= b; i++)
            {
                LogRecord p = _fixes[i - 1], q = _fixes[i];
                double d = TtMath.ComputeDistance(p.lat, p.lon, q.lat, q.lon);
                double s = (q.utc - p.utc).TotalSeconds;
                t.Distance += d;
                if (s > 0) speeds.Add(d / s * 3.6);
                if (d == 0) continue;
                double veer = TtMath.Veer(t.Bearing, TtMath.ComputeAngle(p.lat, p.lon, q.lat, q.lon));
                t.PortDeviation = Math.Max(t.PortDeviation, -veer);
                t.StbdDeviation = Math.Max(t.StbdDeviation, veer);
            }
            t.MinSpeedKmh = speeds.Count > 0 ? speeds.Min() : 0;
            t.MaxSpeedKmh = speeds.Count > 0 ? speeds.Max() : 0;
            if (seconds > 0)
            {
                t.SpeedKmh = t.Distance / seconds * 3.6;
                // Course made good: the fall in course distance to the finish over the time.
                t.VmgKmh = (first.DistanceToFinish - last.DistanceToFinish) / seconds * 3.6;
            }
            t.SailingTack = LogTotals.Tack.Port;
            t.SailingAspect = LogTotals.Aspect.Reach;
            int wind = _owner.List.EventData.Wind.EstimatedBearing;
            if (wind >= 0)
            {
                double veer = TtMath.Veer(t.Bearing, wind);
                t.SailingTack = TackOf(veer);
                double off = Math.Abs(veer);
                t.SailingAspect = off < 70 ? LogTotals.Aspect.Upwind : off > 110 ? LogTotals.Aspect.Downwind : LogTotals.Aspect.Reach;
            }
            return t;
        }
    }

    public class Legs
    {
        private readonly List<int> _boundaries;

        internal Legs(List<int> boundaries, bool finished) { _boundaries = boundaries; Finished = finished; }

        /// <summary>True when the last boundary is the finish crossing.</summary>
        internal bool Finished { get; }

        /// <summary>Track index of boundary index (0 the start, then each mark, then the finish).</summary>
        public int this[int index] { get { return _boundaries[index]; } }
        public int Count { get { return _boundaries.Count; } }
        public int NextLeg { get { return _boundaries.Count; } }
        public int firstLeg { get { return _boundaries[0]; } }
        public int lastLeg { get { return _boundaries[_boundaries.Count - 1]; } }

        internal int LegOf(int index)
        {
            int leg = 0;
            while (leg < _boundaries.Count && _boundaries[leg] <= index) leg++;
            return leg;
        }
    }

    public class LogRecord
    {
        public enum Total { LegTack }

        public DateTime utc;
        public double lat;
        public double lon;
        /// <summary>Custom stat values of this fix, by StatDef.Key.</summary>
        internal Dictionary<string, double> Stats = new Dictionary<string, double>();
        /// <summary>The track holding this fix, and its index there (set by the track).</summary>
        internal Track Track;
        internal int Index;

        /// <summary>Course metres to the finish: to the mark or line ending this fix's leg, then on round the course.</summary>
        public double DistanceToFinish
        {
            get
            {
                int leg = Track.GetLeg(Index);
                double[] target = Track.Target(leg);
                return target == null ? 0 : DistanceTo(target) + Track.Owner.List.EventData.DistanceToFinishFromEndOfLeg(leg, Track);
            }
        }

        /// <summary>Totals of the run of fixes in this fix's leg and on its tack, up to this fix (and its step on).</summary>
        public LogTotals GetTotals(Total kind)
        {
            Legs legs = Track.Legs;
            int first = Index;
            while (first > 0 && Track.SameRun(legs, first - 1, Index)) first--;
            // Each fix stands for the step to the next one, so a run is measured to the fix after
            // it and a leg's runs add up to the leg.
            LogTotals t = Track.Totals(first, Math.Min(Index + 1, Track.LastIndex));
            t.IsComplete = Index < Track.LastIndex && !Track.SameRun(legs, Index + 1, Index);
            return t;
        }

        /// <summary>Metres to the nearest point of a segment (latA, lonA, latB, lonB), in a flat frame around this fix.</summary>
        internal double DistanceTo(double[] s)
        {
            double k = Math.Cos(lat * Math.PI / 180);
            double ax = (s[1] - lon) * k, ay = s[0] - lat, dx = (s[3] - s[1]) * k, dy = s[2] - s[0];
            double len2 = dx * dx + dy * dy;
            double f = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, -(ax * dx + ay * dy) / len2));
            return TtMath.ComputeDistance(lat, lon, lat + ay + f * dy, lon + (ax + f * dx) / k);
        }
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
        /// <summary>Speed made good along the course (the fall in DistanceToFinish over the time).</summary>
        public double VmgKmh { get; set; }
        public double Bearing { get; set; }
        public double PortDeviation { get; set; }
        public double StbdDeviation { get; set; }
        public Tack SailingTack { get; set; }
        public Aspect SailingAspect { get; set; }
        public bool IsComplete { get; set; }
        /// <summary>The fixes these totals cover.</summary>
        internal List<LogRecord> Records = new List<LogRecord>();

        /// <summary>E.g. "Upwind Port"; a reach has no tack.</summary>
        public string AspectString()
        {
            if (SailingAspect == Aspect.Reach) return "Reach";
            return SailingAspect + (SailingTack == Tack.Port ? " Port" : " Stbd");
        }

        /// <summary>The mean of a custom stat over the fixes that have it; NaN when none do.</summary>
        public double GetCustomTotal(string key)
        {
            var values = Records.Where(r => r.Stats.ContainsKey(key)).Select(r => r.Stats[key]).ToList();
            return values.Count > 0 ? values.Average() : double.NaN;
        }
    }
}
