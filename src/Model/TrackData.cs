using System;
using System.Collections.Generic;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    public class TrackData
    {
        /// <summary>The elapsed time given when a boat has made no progress to predict from (shows as "-").</summary>
        private static readonly TimeSpan Unknown = TimeSpan.FromDays(100);

        internal TrackData(TrackDataList list, Trackee trackee, List<LogRecord> fixes)
        {
            List = list;
            Trackee = trackee;
            CurrentTrack = new Track(this, fixes);
        }

        internal TrackDataList List { get; private set; }
        public Trackee Trackee { get; set; }
        public Track CurrentTrack { get; set; }

        /// <summary>The fleet's start; in Free start mode the boat's own start crossing when found.</summary>
        public DateTime StartUtc
        {
            get
            {
                EventData ed = List.EventData;
                if (ed.StartAnalysisMode == EventData.StartMode.Free && CurrentTrack.Legs.Count > 0)
                    return CurrentTrack[CurrentTrack.Legs[0]].utc;
                return ed.GetStartTime(Trackee.Fleet);
            }
        }

        /// <summary>Elapsed time from the start to the (last) finish crossing; zero before finishing.</summary>
        public TimeSpan FinishTime
        {
            get
            {
                int boundary = FinishBoundary(CurrentTrack.Legs.Count);
                return boundary < 0 ? TimeSpan.Zero : CurrentTrack[CurrentTrack.Legs[boundary]].utc - StartUtc;
            }
        }

        public bool InFleet(EventData eventData, string fleet)
        {
            return fleet.Length == 0 || Trackee.Fleet == fleet;
        }

        public bool IsActive { get { return CurrentTrack.Count > 0; } }

        /// <summary>
        /// Elapsed time at the finish: the actual one when finished by trackIndex, else the elapsed
        /// time so far plus the course distance left at the average course speed so far.
        /// </summary>
        public TimeSpan PredictedFinishTime(int trackIndex, EventData eventData)
        {
            if (!IsActive)
                return Unknown;
            int boundary = FinishBoundary(CurrentTrack.GetLeg(trackIndex));
            if (boundary >= 0)
                return CurrentTrack[CurrentTrack.Legs[boundary]].utc - StartUtc;
            return Predict(trackIndex, CurrentTrack[trackIndex].DistanceToFinish, eventData);
        }

        /// <summary>Elapsed time at the end of the leg: actual when done, else predicted from the last fix.</summary>
        public TimeSpan PredictedLegEndTime(EventData eventData, int leg)
        {
            if (!IsActive)
                return Unknown;
            Track track = CurrentTrack;
            if (leg < track.Legs.Count)
                return track[track.Legs[leg]].utc - StartUtc;
            double toLegEnd = track.LastRecord.DistanceToFinish - eventData.DistanceToFinishFromEndOfLeg(leg, track);
            return Predict(track.LastIndex, toLegEnd, eventData);
        }

        /// <summary>
        /// Laps completed with legsDone boundaries: in Training the rounds of the course marks
        /// after the start (the finish not counted); otherwise one for a finish.
        /// </summary>
        internal int LapsDone(int legsDone, EventData eventData)
        {
            int n = eventData.GetCourse(Trackee.Fleet).Length;
            int finish = FinishBoundary(legsDone) < 0 ? 0 : 1;
            if (eventData.Type != EventData.EventType.Training || n == 0)
                return finish;
            return Math.Max(0, legsDone - 1 - finish) / n;
        }

        /// <summary>The Legs index of the finish crossing when it is among legsDone boundaries; -1 when not.</summary>
        internal int FinishBoundary(int legsDone)
        {
            Legs legs = CurrentTrack.Legs;
            return legs.Finished && legsDone >= legs.Count ? legs.Count - 1 : -1;
        }

        /// <summary>Elapsed at trackIndex plus metresToGo at the average course speed so far.</summary>
        private TimeSpan Predict(int trackIndex, double metresToGo, EventData eventData)
        {
            LogRecord rec = CurrentTrack[trackIndex];
            TimeSpan elapsed = rec.utc - StartUtc;
            double made = eventData.DistanceToFinishFromEndOfLeg(0, CurrentTrack) - rec.DistanceToFinish;
            if (elapsed <= TimeSpan.Zero || made <= 0)
                return Unknown;
            return elapsed + TimeSpan.FromSeconds(Math.Max(0, metresToGo) * elapsed.TotalSeconds / made);
        }
    }

    public class Trackee
    {
        private string _moniker;

        public string Name { get; set; }
        public string Details { get; set; }
        public string Fleet { get; set; }
        /// <summary>Short name; the Name unless set.</summary>
        public string Moniker { get { return _moniker ?? Name; } set { _moniker = value; } }
        public bool IsCompetitor { get; set; } = true;
        public double SpeedKmh { get; set; }
        /// <summary>TCC and ToD (seconds a nautical mile) by handicap course type; "" is the default.</summary>
        internal Dictionary<string, (double Tcc, double Tod)> Handicaps = new Dictionary<string, (double Tcc, double Tod)>();

        public double GetTcc(string courseType) { return FindHandicap(courseType)?.Tcc ?? 1.0; }
        public double GetTod(string courseType) { return FindHandicap(courseType)?.Tod ?? 0.0; }

        /// <summary>none: elapsed; tcc: elapsed * TCC; rating: elapsed - ToD seconds a nautical mile * miles.</summary>
        public TimeSpan CorrectedTime(EventData eventData, TimeSpan elapsed, double metres)
        {
            switch (eventData.HandicapMode)
            {
                case Settings.Handicap.tcc:
                    return TimeSpan.FromSeconds(elapsed.TotalSeconds * GetTcc(eventData.HandicapCourseType));
                case Settings.Handicap.rating:
                    return elapsed - TimeSpan.FromSeconds(GetTod(eventData.HandicapCourseType) * metres / 1852.0);
                default:
                    return elapsed;
            }
        }

        public static bool HandicapUsesDistance(Settings.Handicap mode) { return mode == Settings.Handicap.rating; }

        private (double Tcc, double Tod)? FindHandicap(string courseType)
        {
            (double Tcc, double Tod) h;
            if (Handicaps.TryGetValue(courseType ?? "", out h) || Handicaps.TryGetValue("", out h))
                return h;
            return null;
        }
    }
}
