using System;
using System.Collections.Generic;
using System.Xml;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    public delegate void TrackNavigationHandler(TrackData trackData, int oldIndex, int oldLeg, int oldTack, int newLeg, int newTack);

    public class TrackDataList
    {
        public enum LiveStatus { None, PreStart, Active }

        public TrackDataList() { }
        public EventData EventData { get; set; }
        public void Clear(int raceId, string name) { throw new NotImplementedException(); }
        public int RaceId { get; private set; }
        public int Count { get { throw new NotImplementedException(); } }
        public TrackData this[int index] { get { throw new NotImplementedException(); } }
        public int CurrentIndex { get; set; }
        public Track CurrentTrack { get { throw new NotImplementedException(); } }
        public void GotoLast() { throw new NotImplementedException(); }
        public void EndCourse() { throw new NotImplementedException(); }
        public EventData.EventType EventType { get { throw new NotImplementedException(); } }
        public bool IsRaceEvent { get { throw new NotImplementedException(); } }
        public Settings.Handicap HandicapMode { get { throw new NotImplementedException(); } }
        public IList<StatDictionary.StatDef> CustomStats { get { throw new NotImplementedException(); } }
        public WindData.WindEntry CurrentWind { get { throw new NotImplementedException(); } }
        public LandMarks LandMarks { get { throw new NotImplementedException(); } }
        public Placings GetPlacings(string fleet) { throw new NotImplementedException(); }
        public void InvalidatePlacings() { throw new NotImplementedException(); }
        public LiveStatus Status { get; set; }
        public void RequestLiveUpdate() { throw new NotImplementedException(); }
        public void StopNotifications() { throw new NotImplementedException(); }
        public event TrackNavigationHandler TrackNavigationEvent;
        /// <summary>Called by Track.Navigate; raises TrackNavigationEvent unless stopped.</summary>
        internal void OnTrackNavigation(TrackData td, int oldIndex, int oldLeg, int oldTack, int newLeg, int newTack) { throw new NotImplementedException(); }
        /// <summary>Replaces event data, boats and tracks, race id and status from a Race element.</summary>
        public void LoadRace(XmlElement raceElement) { throw new NotImplementedException(); }
        /// <summary>The race form: a Race document holding the Event element and each boat's fixes.</summary>
        public XmlDocument SaveRace() { throw new NotImplementedException(); }
    }
}
