using System;
using System.Collections.Generic;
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

        public EventData(EventType type, DateTime startLocal, TimeSpan span, double refLat, double refLon) { throw new NotImplementedException(); }
        public EventData(string path) { throw new NotImplementedException(); }
        /// <summary>Reads an Event element of the event file or of the race form.</summary>
        public EventData(XmlElement eventElement) { throw new NotImplementedException(); }
        /// <summary>Makes the Event element in the given document (not appended).</summary>
        public XmlElement ToXml(XmlDocument doc) { throw new NotImplementedException(); }
        /// <summary>Writes the event file, creating its folder.</summary>
        public void Save(string path) { throw new NotImplementedException(); }
        /// <summary>The list whose EventData this is; set by TrackDataList.EventData.</summary>
        internal TrackDataList TrackList { get; set; }

        public EventType Type { get { throw new NotImplementedException(); } }
        public void ChangeEventType(EventType type) { throw new NotImplementedException(); }
        public DateTime StartTime { get { throw new NotImplementedException(); } }
        public DateTime StartLocalTime { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public TimeSpan Span { get; set; }
        public void SetContext(string name) { throw new NotImplementedException(); }
        public string NameContext { get { throw new NotImplementedException(); } }
        public string RaceName { get { throw new NotImplementedException(); } }
        public uint RaceNumber { get; set; } = 1;
        public string YachtClass { get; set; }
        public WindData Wind { get { throw new NotImplementedException(); } }
        public double MagneticDeclination { get; set; }
        public TrackBounds CourseBounds { get { throw new NotImplementedException(); } }
        public StartMode StartAnalysisMode { get; set; }
        public bool FinishAtStart { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool IsSetFinishTimeOnStation { get { throw new NotImplementedException(); } }
        public DateTime FinishTimeOnStation { get; set; } = DateTime.MinValue;
        public UploadRaceParms UploadParms { get; set; }
        public CourseMark Start { get { throw new NotImplementedException(); } }
        public CourseMark Finish { get { throw new NotImplementedException(); } }
        public CourseMark GetMark(string name) { throw new NotImplementedException(); }
        public IList<CourseMark> ListMarks() { throw new NotImplementedException(); }
        public string[] DefaultCourse { get { throw new NotImplementedException(); } }
        public string[] GetCourse(string fleet) { throw new NotImplementedException(); }
        public string GetCourseString(string fleet) { throw new NotImplementedException(); }
        public void SetCourse(string fleet, string text, LandMarks landMarks) { throw new NotImplementedException(); }
        public bool UseFleets { get; set; }
        public string[] GetFleetsIfInUse() { throw new NotImplementedException(); }
        public DateTime GetStartTime(string fleet) { throw new NotImplementedException(); }
        public int NumStarts { get { throw new NotImplementedException(); } }
        public CourseMark GetMarkByLeg(string fleet, Track track, int i) { throw new NotImplementedException(); }
        public double DistanceToFinishFromEndOfLeg(int leg, Track track) { throw new NotImplementedException(); }
        public Result GetResult(TrackData td) { throw new NotImplementedException(); }
        public Settings.Handicap HandicapMode { get; set; }
        public string HandicapCourseType { get; set; }
        public RallyResults RallyResults { get { throw new NotImplementedException(); } }
        public RallyPenalties RallyPenalties { get { throw new NotImplementedException(); } }
        public RallySchedule RallySchedule { get { throw new NotImplementedException(); } }
    }
}
