using System;
using System.Collections.Generic;
using System.Xml;

namespace SelnoRa.Model
{
    public class RallyPenalties
    {
        public bool ApplyXTDPenalty { get; set; }
        public bool FractionalScoring { get; set; }
        internal void ReadXml(XmlElement rally) { throw new NotImplementedException(); }
        internal void WriteXml(XmlElement rally) { throw new NotImplementedException(); }
    }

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
        internal void ReadXml(XmlElement rally) { throw new NotImplementedException(); }
        internal void WriteXml(XmlElement rally) { throw new NotImplementedException(); }
    }

    public class RallyJudgedResult
    {
        public double Score;
        public string reason;
    }

    public class RallyResults
    {
        public RallyResults(EventData eventData) { throw new NotImplementedException(); }
        public void ComputeDistances() { throw new NotImplementedException(); }
        public double GetDistance(CourseMark mark) { throw new NotImplementedException(); }
        public TimeSpan GetExpectedTime(CourseMark mark, double kmh) { throw new NotImplementedException(); }
        public bool HasJudgedResults { get { throw new NotImplementedException(); } }
        public List<RallyResult> Results { get { throw new NotImplementedException(); } }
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
