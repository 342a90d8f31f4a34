using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    /// <summary>
    /// One event's definition: type, times, marks and courses, fleets, boats' results, handicaps
    /// and the rally settings. Read from and written to the event file.
    /// </summary>
    public class EventData
    {
        public enum EventType { Race, General, Training, Rally }
        public enum StartMode { InSequence, Free }

        private EventType _type;
        private DateTime _startUtc;
        private readonly double _refLat;
        private readonly double _refLon;
        private string _nameContext = "";
        private string _raceName = "";
        private readonly WindData _wind = new WindData();
        private CourseMark _start;
        private CourseMark _finish;
        private bool _finishAtStart;
        private DateTime _finishTimeOnStation = DateTime.MinValue;
        /// <summary>The course marks and gates, in the order they were added.</summary>
        private readonly List<CourseMark> _marks = new List<CourseMark>();
        /// <summary>Mark names by fleet; "" is the default course.</summary>
        private readonly Dictionary<string, string[]> _courses = new Dictionary<string, string[]>();
        private readonly List<KeyValuePair<string, DateTime>> _fleets = new List<KeyValuePair<string, DateTime>>();
        private readonly Dictionary<string, Result> _results = new Dictionary<string, Result>();
        private readonly RallyPenalties _rallyPenalties = new RallyPenalties();
        private readonly RallySchedule _rallySchedule = new RallySchedule();

        /// <summary>A new event with unlaid start and finish lines at the reference position.</summary>
        public EventData(EventType type, DateTime startLocal, TimeSpan span, double refLat, double refLon)
        {
            _type = type;
            _startUtc = startLocal.ToUniversalTime();
            Span = span;
            _refLat = refLat;
            _refLon = refLon;
            _start = NewMark("StartBoat-StartPin");
            _finish = NewMark("FinishBoat-FinishPin");
        }

        public EventData(string path) : this(Load(path)) { }

        /// <summary>Reads an Event element of the event file or of the race form.</summary>
        public EventData(XmlElement e)
            : this(Enum.Parse<EventType>(e.Attr("type", "Race")), e.Time("start", DateTime.MinValue).ToLocalTime(),
                   TimeSpan.Parse(e.Attr("span", "0"), CultureInfo.InvariantCulture), e.Number("refLat", 0), e.Number("refLon", 0))
        {
            _nameContext = e.GetAttribute("name");
            _raceName = e.GetAttribute("raceName");
            RaceNumber = uint.Parse(e.Attr("raceNumber", "1"), CultureInfo.InvariantCulture);
            YachtClass = e.GetAttribute("class");
            StartAnalysisMode = Enum.Parse<StartMode>(e.Attr("startMode", "InSequence"));
            _finishAtStart = e.GetAttribute("finishAtStart") == "true";
            FinishTimeOnStation = e.Time("finishTimeOnStation", DateTime.MinValue);
            MagneticDeclination = e.Number("declination", 0);
            HandicapMode = Enum.Parse<Settings.Handicap>(e.Attr("handicap", "none"));
            HandicapCourseType = e.GetAttribute("courseType");
            UseFleets = e.GetAttribute("useFleets") == "true";
            _wind.EstimatedBearing = (int)e.Number("windBearing", -1);
            _wind.SpeedKmh = e.Number("windSpeedKmh", -1);
            foreach (XmlElement m in e.SelectNodes("Mark|Gate"))
                _marks.Add(CourseMark.FromXml(m));
            XmlElement line = (XmlElement)e.SelectSingleNode("Start/*");
            if (line != null)
                _start = CourseMark.FromXml(line);
            line = (XmlElement)e.SelectSingleNode("Finish/*");
            if (line != null)
                _finish = CourseMark.FromXml(line);
            foreach (XmlElement c in e.SelectNodes("Course"))
                SetCourse(c.GetAttribute("fleet"), c.GetAttribute("marks"), null);
            foreach (XmlElement f in e.SelectNodes("Fleet"))
                _fleets.Add(new KeyValuePair<string, DateTime>(f.GetAttribute("name"), f.Time("start", _startUtc)));
            foreach (XmlElement r in e.SelectNodes("Result"))
                _results[r.GetAttribute("boat")] = new Result(Enum.Parse<ResultCode>(r.Attr("code", "Finished")), r.Number("penalty", 0));
            XmlElement rally = e["Rally"];
            if (rally != null)
            {
                _rallyPenalties.ReadXml(rally);
                _rallySchedule.ReadXml(rally);
            }
        }

        /// <summary>Makes the Event element in the given document (not appended).</summary>
        public XmlElement ToXml(XmlDocument doc)
        {
            XmlElement e = doc.CreateElement("Event");
            e.Set("type", _type.ToString(), "start", XmlForm.Time(_startUtc), "span", Span.ToString("c"),
                "refLat", XmlConvert.ToString(_refLat), "refLon", XmlConvert.ToString(_refLon),
                "name", _nameContext, "raceName", _raceName, "raceNumber", XmlConvert.ToString(RaceNumber),
                "class", YachtClass, "startMode", StartAnalysisMode.ToString(), "finishAtStart", XmlConvert.ToString(_finishAtStart));
            if (IsSetFinishTimeOnStation)
                e.Set("finishTimeOnStation", XmlForm.Time(FinishTimeOnStation));
            e.Set("declination", XmlConvert.ToString(MagneticDeclination), "handicap", HandicapMode.ToString(),
                "courseType", HandicapCourseType, "useFleets", XmlConvert.ToString(UseFleets),
                "windBearing", XmlConvert.ToString(_wind.EstimatedBearing), "windSpeedKmh", XmlConvert.ToString(_wind.SpeedKmh));
            foreach (CourseMark m in _marks)
                e.AppendChild(m.ToXml(doc));
            e.Add("Start").AppendChild(_start.ToXml(doc));
            e.Add("Finish").AppendChild(_finish.ToXml(doc));
            foreach (KeyValuePair<string, string[]> c in _courses)
                e.Add("Course", "fleet", c.Key, "marks", string.Join(" ", c.Value));
            foreach (KeyValuePair<string, DateTime> f in _fleets)
                e.Add("Fleet", "name", f.Key, "start", XmlForm.Time(f.Value));
            foreach (KeyValuePair<string, Result> r in _results)
                e.Add("Result", "boat", r.Key, "code", r.Value.Code.ToString(), "penalty", XmlConvert.ToString(r.Value.PenaltySeconds));
            XmlElement rally = e.Add("Rally");
            _rallyPenalties.WriteXml(rally);
            _rallySchedule.WriteXml(rally);
            return e;
        }

        /// <summary>Writes the event file, creating its folder.</summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(ToXml(doc));
            doc.Save(path);
        }

        private static XmlElement Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.DocumentElement;
        }

        /// <summary>The list whose EventData this is; set by TrackDataList.EventData.</summary>
        internal TrackDataList TrackList { get; set; }

        public EventType Type { get { return _type; } }
        public void ChangeEventType(EventType type) { _type = type; }
        /// <summary>The start in UTC.</summary>
        public DateTime StartTime { get { return _startUtc; } }
        public DateTime StartLocalTime { get { return _startUtc.ToLocalTime(); } set { _startUtc = value.ToUniversalTime(); } }
        public TimeSpan Span { get; set; }

        /// <summary>Names the event; the race name too while it has none.</summary>
        public void SetContext(string name)
        {
            _nameContext = name;
            if (string.IsNullOrEmpty(_raceName))
                _raceName = name;
        }

        public string NameContext { get { return _nameContext; } }
        public string RaceName { get { return _raceName; } }
        public uint RaceNumber { get; set; } = 1;
        public string YachtClass { get; set; } = "";
        public WindData Wind { get { return _wind; } }
        public double MagneticDeclination { get; set; }

        /// <summary>The middle of the laid marks' extent; the reference position when none is laid.</summary>
        public TrackBounds CourseBounds
        {
            get
            {
                List<CourseMark> laid = ListMarks().Where(m => m.IsLaid).ToList();
                if (laid.Count == 0)
                    return new TrackBounds { CenterLat = _refLat, CenterLon = _refLon };
                return new TrackBounds
                {
                    CenterLat = (laid.Min(m => m.Lat) + laid.Max(m => m.Lat)) / 2,
                    CenterLon = (laid.Min(m => m.Lon) + laid.Max(m => m.Lon)) / 2
                };
            }
        }

        public StartMode StartAnalysisMode { get; set; }
        /// <summary>When set, the finish is the start's line or mark.</summary>
        public bool FinishAtStart { get { return _finishAtStart; } set { _finishAtStart = value; } }
        public bool IsSetFinishTimeOnStation { get { return FinishTimeOnStation != DateTime.MinValue; } }
        /// <summary>UTC; a local time is converted when set.</summary>
        public DateTime FinishTimeOnStation
        {
            get { return _finishTimeOnStation; }
            set { _finishTimeOnStation = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value; }
        }
        public UploadRaceParms UploadParms { get; set; }
        public CourseMark Start { get { return _start; } }
        public CourseMark Finish { get { return _finishAtStart ? _start : _finish; } }

        /// <summary>A course mark, gate, start or finish by name; null when there is none.</summary>
        public CourseMark GetMark(string name)
        {
            return ListMarks().FirstOrDefault(m => m.Name == name);
        }

        /// <summary>The course marks and gates, then the start and the finish.</summary>
        public IList<CourseMark> ListMarks()
        {
            List<CourseMark> marks = new List<CourseMark>(_marks) { _start };
            if (Finish != _start)
                marks.Add(_finish);
            return marks;
        }

        public string[] DefaultCourse { get { return GetCourse(""); } }

        /// <summary>The fleet's course, else the default course (empty when none is set).</summary>
        public string[] GetCourse(string fleet)
        {
            string[] course;
            return _courses.TryGetValue(fleet ?? "", out course) || _courses.TryGetValue("", out course) ? course : new string[0];
        }

        public string GetCourseString(string fleet) { return string.Join(" ", GetCourse(fleet)); }

        /// <summary>
        /// Sets the fleet's course from mark names split on spaces. A name the event lacks is taken
        /// from the land marks, else added as an unlaid mark (a gate for a name like "1S-1P").
        /// </summary>
        public void SetCourse(string fleet, string text, LandMarks landMarks)
        {
            string[] names = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names)
            {
                if (GetMark(name) == null)
                    _marks.Add((landMarks == null ? null : landMarks.Find(name)) ?? NewMark(name));
            }
            _courses[fleet] = names;
        }

        /// <summary>An unlaid mark at the reference position, or a gate of two such ends.</summary>
        private CourseMark NewMark(string name)
        {
            if (!GateMark.IsGateMark(name))
                return new CourseMark { Name = name, Lat = _refLat, Lon = _refLon };
            string[] ends = name.Split('-');
            return GateMark.Join(NewMark(ends[0]), NewMark(ends[1]));
        }

        public bool UseFleets { get; set; }

        public string[] GetFleetsIfInUse()
        {
            return UseFleets ? _fleets.Select(f => f.Key).ToArray() : new string[0];
        }

        /// <summary>The fleet's start (UTC), else the event's.</summary>
        public DateTime GetStartTime(string fleet)
        {
            foreach (KeyValuePair<string, DateTime> f in _fleets)
            {
                if (f.Key == fleet)
                    return f.Value;
            }
            return _startUtc;
        }

        /// <summary>The number of distinct fleet start times; 1 without fleets.</summary>
        public int NumStarts
        {
            get { return UseFleets && _fleets.Count > 0 ? _fleets.Select(f => f.Value).Distinct().Count() : 1; }
        }

        /// <summary>The mark rounded at the end of leg i + 1: the course marks (round and round in Training), then the finish.</summary>
        public CourseMark GetMarkByLeg(string fleet, Track track, int i)
        {
            List<CourseMark> path = CoursePath(fleet);
            int k = PathIndex(i + 1, path.Count - 2, track.Legs);
            return k < path.Count ? path[k] : null;
        }

        /// <summary>
        /// Course metres from the end of the leg (0: the start) to the finish, along the boat's fleet
        /// course: in Training from the mark ending the leg through the rest of that lap's marks,
        /// then on to the finish (as if the boat finishes after this lap).
        /// </summary>
        public double DistanceToFinishFromEndOfLeg(int leg, Track track)
        {
            List<CourseMark> path = CoursePath(track.Owner.Trackee.Fleet);
            double metres = 0;
            for (int k = PathIndex(Math.Max(leg, 0), path.Count - 2, track.Legs); k + 1 < path.Count; k++)
                metres += TtMath.ComputeDistance(path[k].Lat, path[k].Lon, path[k + 1].Lat, path[k + 1].Lon);
            return metres;
        }

        /// <summary>The start, the fleet's course marks and the finish.</summary>
        private List<CourseMark> CoursePath(string fleet)
        {
            List<CourseMark> path = new List<CourseMark> { Start };
            path.AddRange(GetCourse(fleet).Select(GetMark));
            path.Add(Finish);
            return path;
        }

        /// <summary>
        /// The place in the path (start, n course marks, finish) of the mark or line that ends leg k
        /// of the legs. In Training the marks go round and round (boundary k rounds mark
        /// (k - 1) % n) until the legs' finish crossing; past the finish is past the path.
        /// </summary>
        internal int PathIndex(int k, int n, Legs legs)
        {
            if (_type != EventType.Training || n == 0 || k == 0)
                return k;
            return legs.Finished && k >= legs.Count - 1 ? n + 2 + k - legs.Count : (k - 1) % n + 1;
        }

        /// <summary>The boat's result; a finish for a boat without one; null for no boat.</summary>
        public Result GetResult(TrackData td)
        {
            if (td == null)
                return null;
            Result result;
            return _results.TryGetValue(td.Trackee.Name, out result) ? result : new Result();
        }

        public Settings.Handicap HandicapMode { get; set; }
        /// <summary>Selects which of a boat's TCC/ToD values apply; "" the default.</summary>
        public string HandicapCourseType { get; set; } = "";
        public RallyResults RallyResults { get { return new RallyResults(this); } }
        public RallyPenalties RallyPenalties { get { return _rallyPenalties; } }
        public RallySchedule RallySchedule { get { return _rallySchedule; } }
    }

    /// <summary>Reading and writing the attributes of the XML form (invariant culture, UTC times).</summary>
    internal static class XmlForm
    {
        /// <summary>The attribute's value, or def when it is missing.</summary>
        internal static string Attr(this XmlElement e, string name, string def)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : def;
        }

        internal static double Number(this XmlElement e, string name, double def)
        {
            return e.HasAttribute(name) ? double.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : def;
        }

        internal static DateTime Time(this XmlElement e, string name, DateTime def)
        {
            return e.HasAttribute(name) ? DateTime.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : def;
        }

        internal static string Time(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", CultureInfo.InvariantCulture);
        }

        /// <summary>Sets attributes from name, value pairs.</summary>
        internal static void Set(this XmlElement e, params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
                e.SetAttribute(pairs[i], pairs[i + 1]);
        }

        /// <summary>Appends a child element with attributes from name, value pairs.</summary>
        internal static XmlElement Add(this XmlElement parent, string name, params string[] pairs)
        {
            XmlElement child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            child.Set(pairs);
            return child;
        }
    }
}
