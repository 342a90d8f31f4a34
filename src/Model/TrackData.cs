using System;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    public class TrackData
    {
        internal TrackData(TrackDataList list, Trackee trackee, System.Collections.Generic.List<LogRecord> fixes) { throw new NotImplementedException(); }
        internal TrackDataList List { get { throw new NotImplementedException(); } }
        public Trackee Trackee { get; set; }
        public Track CurrentTrack { get; set; }
        public DateTime StartUtc { get { throw new NotImplementedException(); } }
        public TimeSpan FinishTime { get { throw new NotImplementedException(); } }
        public bool InFleet(EventData eventData, string fleet) { throw new NotImplementedException(); }
        public bool IsActive { get { throw new NotImplementedException(); } }
        public TimeSpan PredictedFinishTime(int trackIndex, EventData eventData) { throw new NotImplementedException(); }
        public TimeSpan PredictedLegEndTime(EventData eventData, int leg) { throw new NotImplementedException(); }
    }

    public class Trackee
    {
        public string Name { get; set; }
        public string Details { get; set; }
        public string Fleet { get; set; }
        public string Moniker { get; set; }
        public bool IsCompetitor { get; set; } = true;
        public double SpeedKmh { get; set; }
        public double GetTcc(string courseType) { throw new NotImplementedException(); }
        public double GetTod(string courseType) { throw new NotImplementedException(); }
        public TimeSpan CorrectedTime(EventData eventData, TimeSpan elapsed, double metres) { throw new NotImplementedException(); }
        public static bool HandicapUsesDistance(Settings.Handicap mode) { throw new NotImplementedException(); }
    }
}
