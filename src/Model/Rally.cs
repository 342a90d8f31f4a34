using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    /// <summary>How rally gate scores are penalised; the xtd and fractional attributes of Rally.</summary>
    public class RallyPenalties
    {
        public bool ApplyXTDPenalty { get; set; }
        public bool FractionalScoring { get; set; }

        internal void ReadXml(XmlElement rally)
        {
            ApplyXTDPenalty = rally.GetAttribute("xtd") == "true";
            FractionalScoring = rally.GetAttribute("fractional") == "true";
        }

        internal void WriteXml(XmlElement rally)
        {
            rally.SetAttribute("xtd", XmlConvert.ToString(ApplyXTDPenalty));
            rally.SetAttribute("fractional", XmlConvert.ToString(FractionalScoring));
        }
    }

    /// <summary>The rally's boats with their speeds, start offsets and judged penalties.</summary>
    public class RallySchedule
    {
        public struct BoatData
        {
            public string GpsName;
            public string BoatName;
            public string SkipperName;
            public double SpeedKnots;
            public double LengthMeter;
            public int StartOffset;
            public string CustomVal1;
            public string CustomVal2;
            public double JudgedPenalty;
            public List<RallyJudgedResult> JudgedResults;
        }

        public List<BoatData> Boats { get; } = new List<BoatData>();
        public int Count { get { return Boats.Count; } }
        public BoatData this[int index] { get { return Boats[index]; } }
        public bool GpsNameIsBoatName { get; set; }
        public bool IsCustomCol1 { get; set; }
        public bool IsCustomCol2 { get; set; }
        public string CustomCol1 { get; set; }
        public string CustomCol2 { get; set; }

        internal void ReadXml(XmlElement rally)
        {
            GpsNameIsBoatName = rally.GetAttribute("gpsNameIsBoatName") == "true";
            CustomCol1 = rally.GetAttribute("customCol1");
            CustomCol2 = rally.GetAttribute("customCol2");
            IsCustomCol1 = CustomCol1 != "";
            IsCustomCol2 = CustomCol2 != "";
            foreach (XmlElement b in rally.GetElementsByTagName("Boat"))
            {
                BoatData boat = new BoatData
                {
                    GpsName = b.GetAttribute("gps"),
                    BoatName = b.GetAttribute("boat"),
                    SkipperName = b.GetAttribute("skipper"),
                    SpeedKnots = b.Number("knots", 0),
                    LengthMeter = b.Number("length", 0),
                    StartOffset = (int)b.Number("offset", 0),
                    CustomVal1 = b.GetAttribute("custom1"),
                    CustomVal2 = b.GetAttribute("custom2"),
                    JudgedResults = new List<RallyJudgedResult>()
                };
                foreach (XmlElement j in b.GetElementsByTagName("Judged"))
                {
                    double score = j.Number("score", 0);
                    boat.JudgedResults.Add(new RallyJudgedResult { Score = score, reason = j.GetAttribute("reason") });
                    boat.JudgedPenalty += score;
                }
                // The penalty attribute, when there is one, stands for the sum of the judged scores.
                if (b.HasAttribute("penalty"))
                    boat.JudgedPenalty = b.Number("penalty", 0);
                Boats.Add(boat);
            }
        }

        internal void WriteXml(XmlElement rally)
        {
            rally.SetAttribute("gpsNameIsBoatName", XmlConvert.ToString(GpsNameIsBoatName));
            rally.SetAttribute("customCol1", CustomCol1 ?? "");
            rally.SetAttribute("customCol2", CustomCol2 ?? "");
            foreach (BoatData boat in Boats)
            {
                XmlElement b = rally.OwnerDocument.CreateElement("Boat");
                b.SetAttribute("gps", boat.GpsName ?? "");
                b.SetAttribute("boat", boat.BoatName ?? "");
                b.SetAttribute("skipper", boat.SkipperName ?? "");
                b.SetAttribute("knots", boat.SpeedKnots.ToString(CultureInfo.InvariantCulture));
                b.SetAttribute("length", boat.LengthMeter.ToString(CultureInfo.InvariantCulture));
                b.SetAttribute("offset", boat.StartOffset.ToString(CultureInfo.InvariantCulture));
                b.SetAttribute("custom1", boat.CustomVal1 ?? "");
                b.SetAttribute("custom2", boat.CustomVal2 ?? "");
                b.SetAttribute("penalty", boat.JudgedPenalty.ToString(CultureInfo.InvariantCulture));
                foreach (RallyJudgedResult judged in boat.JudgedResults)
                {
                    XmlElement j = rally.OwnerDocument.CreateElement("Judged");
                    j.SetAttribute("score", judged.Score.ToString(CultureInfo.InvariantCulture));
                    j.SetAttribute("reason", judged.reason ?? "");
                    b.AppendChild(j);
                }
                rally.AppendChild(b);
            }
        }
    }

    public class RallyJudgedResult
    {
        public double Score;
        public string reason;
    }

    /// <summary>
    /// Course distances along the default course and each boat's gate results.
    /// </summary>
    public class RallyResults
    {
        /// <summary>A gate is passed at the first fix within this many metres of its line.</summary>
        private const double GateRadiusMetres = 50;
        /// <summary>The score of a gate never passed.</summary>
        private const double MissedGateScore = 300;

        private readonly EventData _eventData;
        /// <summary>Each course mark found, in course order, with its cumulative distance.</summary>
        private List<(CourseMark Mark, double Distance)> _course;
        private double _finishDistance;

        public RallyResults(EventData eventData)
        {
            _eventData = eventData;
        }

        /// <summary>
        /// Cumulative metres from the start through each turning mark. A gate lies off that
        /// path: its distance is the last turning mark's plus the direct distance on to the gate.
        /// </summary>
        public void ComputeDistances()
        {
            _course = new List<(CourseMark, double)>();
            CourseMark prev = _eventData.Start;
            double cumulative = 0;
            foreach (string name in _eventData.DefaultCourse)
            {
                CourseMark mark = _eventData.GetMark(name);
                if (mark == null)
                    continue;
                double distance = cumulative + Distance(prev, mark);
                _course.Add((mark, distance));
                if (mark.Type != CourseMark.MarkType.Gate)
                {
                    cumulative = distance;
                    prev = mark;
                }
            }
            _finishDistance = cumulative + Distance(prev, _eventData.Finish);
        }

        /// <summary>Course metres from the start to the mark; 0 for the start or a mark off the course.</summary>
        public double GetDistance(CourseMark mark)
        {
            if (_course == null)
                ComputeDistances();
            if (mark == _eventData.Finish)
                return _finishDistance;
            foreach (var entry in _course)
            {
                if (entry.Mark == mark)
                    return entry.Distance;
            }
            return 0;
        }

        /// <summary>Time to sail the course distance to the mark at the speed; zero for no speed.</summary>
        public TimeSpan GetExpectedTime(CourseMark mark, double kmh)
        {
            if (kmh <= 0)
                return TimeSpan.Zero;
            return TimeSpan.FromHours(GetDistance(mark) / 1000 / kmh);
        }

        public bool HasJudgedResults
        {
            get { return _eventData.RallySchedule.Boats.Exists(b => b.JudgedResults.Count > 0); }
        }

        /// <summary>One result per track of the event's list, with a gate result per gate of the default course.</summary>
        public List<RallyResult> Results
        {
            get
            {
                List<RallyResult> results = new List<RallyResult>();
                TrackDataList list = _eventData.TrackList;
                if (list == null)
                    return results;
                if (_course == null)
                    ComputeDistances();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null)
                        results.Add(Compute(list[i]));
                }
                return results;
            }
        }

        /// <summary>
        /// Scores a boat's gates. Each gate is passed at the first fix within 50 m of its line,
        /// searching on from the previous gate's pass (the first gate from the boat's start);
        /// a gate score is a point a second early or late, 300 when missed. The XTD score is a
        /// point per 10 m of the largest distance of those fixes from the course line (start,
        /// marks and gates in order, up to this gate).
        /// </summary>
        private RallyResult Compute(TrackData td)
        {
            RallyResult result = new RallyResult { TrackData = td };
            RallySchedule schedule = _eventData.RallySchedule;
            int offset = 0;
            foreach (RallySchedule.BoatData boat in schedule.Boats)
            {
                if ((schedule.GpsNameIsBoatName ? boat.BoatName : boat.GpsName) == td.Trackee.Name)
                {
                    td.Trackee.SpeedKmh = TtMath.SpeedKmh(boat.SpeedKnots);
                    offset = boat.StartOffset;
                    result.JudgedResults.AddRange(boat.JudgedResults);
                    break;
                }
            }
            DateTime startUtc = _eventData.StartTime + TimeSpan.FromSeconds(offset);
            bool fractional = _eventData.RallyPenalties.FractionalScoring;

            Track track = td.CurrentTrack;
            int from = track.FirstIndex;
            while (from < track.LastIndex && track[from].utc < startUtc)
                from++;

            List<CourseMark> path = new List<CourseMark> { _eventData.Start };
            foreach (var entry in _course)
            {
                path.Add(entry.Mark);
                if (entry.Mark.Type != CourseMark.MarkType.Gate)
                    continue;
                GateMark gate = (GateMark)entry.Mark;
                RallyGateResult gr = new RallyGateResult();
                gr.ExpectedUtc = startUtc + GetExpectedTime(gate, td.Trackee.SpeedKmh);
                double maxXtd = 0;
                int pass = -1;
                for (int i = from; i <= track.LastIndex && pass < 0; i++)
                {
                    LogRecord fix = track[i];
                    double xtd = double.MaxValue;
                    for (int p = 1; p < path.Count; p++)
                        xtd = Math.Min(xtd, Segment(fix, path[p - 1] ?? path[p], path[p]));
                    maxXtd = Math.Max(maxXtd, xtd);
                    if (Segment(fix, gate.GateA, gate.GateB) <= GateRadiusMetres)
                        pass = i;
                }
                if (pass < 0)
                {
                    gr.IsGateMiss = true;
                    gr.Score = MissedGateScore;
                }
                else
                {
                    gr.GateError = track[pass].utc - gr.ExpectedUtc;
                    gr.Score = Points(Math.Abs(gr.GateError.TotalSeconds), fractional);
                    if (_eventData.RallyPenalties.ApplyXTDPenalty)
                        gr.XTDScore = Points(maxXtd / 10, fractional);
                    from = pass;
                }
                result.GateResults.Add(gr);
            }
            return result;
        }

        private static double Points(double value, bool fractional)
        {
            return fractional ? value : Math.Round(value);
        }

        private static double Distance(CourseMark a, CourseMark b)
        {
            return a == null || b == null ? 0 : TtMath.ComputeDistance(a.Lat, a.Lon, b.Lat, b.Lon);
        }

        /// <summary>Metres from the fix to the segment a-b.</summary>
        private static double Segment(LogRecord fix, CourseMark a, CourseMark b)
        {
            return fix.DistanceTo(new[] { a.Lat, a.Lon, b.Lat, b.Lon });
        }
    }

    public class RallyResult
    {
        public TrackData TrackData { get; set; }
        public List<RallyGateResult> GateResults { get; } = new List<RallyGateResult>();
        public List<RallyJudgedResult> JudgedResults { get; } = new List<RallyJudgedResult>();
    }

    public class RallyGateResult
    {
        public DateTime ExpectedUtc { get; set; }
        public TimeSpan GateError { get; set; }
        public bool IsGateMiss { get; set; }
        public double Score { get; set; }
        public double XTDScore { get; set; }
    }
}
