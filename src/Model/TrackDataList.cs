/*
 * Holds every boat of one race as a TrackData, together with the event data and the custom stat
 * definitions, and reads and writes the race's XML form. LoadRace clears the list, sets the live
 * status, builds EventData from the Event child, then builds a Trackee and a Track from each
 * Boat's Handicap and Fix children; SaveRace writes the same elements back. A Track calls
 * OnTrackNavigation when its current fix moves, which drops cached placings and forwards the move
 * to TrackNavigationEvent subscribers. Placings are cached per fleet and cleared whenever the
 * event data, the boats or a track's position change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using SelnoRa.Framework;

namespace SelnoRa.Model
{
    /// <summary>
    /// Legs are boundary counts from Track.GetLeg; tacks are LogTotals.Tack values cast to int
    /// (Port 0, Starboard 1).
    /// </summary>
    public delegate void TrackNavigationHandler(TrackData trackData, int oldIndex, int oldLeg, int oldTack, int newLeg, int newTack);

    public class TrackDataList
    {
        /// <summary>
        /// LoadRace maps state "2" to PreStart and "1" to Active, and any other value to None;
        /// SaveRace writes "0" for None.
        /// </summary>
        public enum LiveStatus { None, PreStart, Active }

        private readonly List<TrackData> _tracks = new List<TrackData>();
        private readonly List<StatDictionary.StatDef> _customStats = new List<StatDictionary.StatDef>();
        /// <summary>
        /// Placings by fleet name, each computed at the time in force when first asked for; emptied
        /// by InvalidatePlacings.
        /// </summary>
        private readonly Dictionary<string, Placings> _placings = new Dictionary<string, Placings>();
        private EventData _eventData;
        /// <summary>
        /// Once set, nothing here clears it, so the event stays silent for the rest of the list's
        /// life; placings are still invalidated.
        /// </summary>
        private bool _notificationsStopped;

        public TrackDataList() { }

        public EventData EventData
        {
            get { return _eventData; }
            // Placings depend on the event's start times and course, so they are dropped on every
            // change.
            set
            {
                _eventData = value;
                // The first list keeps it: a list that borrows it (e.g. for an upload) takes no boats from it.
                if (value != null && value.TrackList == null)
                    value.TrackList = this;
                InvalidatePlacings();
            }
        }

        /// <summary>Removes every boat and track and sets the race id; a name sets the event's name context.</summary>
        public void Clear(int raceId, string name)
        {
            RaceId = raceId;
            _tracks.Clear();
            // Emptied here so that LoadRace's appends do not duplicate the previous race's stats;
            // Status and EventData are left as they were.
            _customStats.Clear();
            // CurrentTrack indexes _tracks without a range check, so this resets to the first boat
            // that is added.
            CurrentIndex = 0;
            if (!string.IsNullOrEmpty(name) && _eventData != null)
                _eventData.SetContext(name);
            InvalidatePlacings();
        }

        public int RaceId { get; private set; }
        public int Count { get { return _tracks.Count; } }
        public TrackData this[int index] { get { return _tracks[index]; } }
        public int CurrentIndex { get; set; }
        public Track CurrentTrack { get { return _tracks.Count == 0 ? null : _tracks[CurrentIndex].CurrentTrack; } }

        /// <summary>Moves every track to its last fix and makes the one that ends latest current.</summary>
        public void GotoLast()
        {
            // Each Navigate call raises a navigation event, so subscribers hear once for every
            // track that moves.
            for (int i = 0; i < _tracks.Count; i++)
            {
                Track track = _tracks[i].CurrentTrack;
                // An empty track has LastIndex -1 and no LastRecord.
                if (track.Count == 0)
                    continue;
                track.Navigate(track.LastIndex);
                // A track with no fixes at CurrentIndex gives way to the first non-empty one, and
                // a tie keeps the current track. Example: with index 0 current and ends at 10:05,
                // 10:07 and 10:07, the result is index 1.
                if (CurrentTrack.Count == 0 || track.LastRecord.utc > CurrentTrack.LastRecord.utc)
                    CurrentIndex = i;
            }
        }

        public void EndCourse() { GotoLast(); }

        /// <summary>
        /// Needs EventData to be set, as do HandicapMode and CurrentWind.
        /// </summary>
        public EventData.EventType EventType { get { return _eventData.Type; } }

        public bool IsRaceEvent
        {
            get
            {
                EventData.EventType t = EventType;
                // Any other event type returns false.
                return t == EventData.EventType.Race || t == EventData.EventType.General || t == EventData.EventType.Training;
            }
        }

        public Settings.Handicap HandicapMode { get { return _eventData.HandicapMode; } }
        public IList<StatDictionary.StatDef> CustomStats { get { return _customStats; } }

        /// <summary>
        /// A new entry on each get; a negative bearing means the wind is unknown, as Track.TackAt
        /// treats it.
        /// </summary>
        public WindData.WindEntry CurrentWind
        {
            get { return new WindData.WindEntry { Bearing = _eventData.Wind.EstimatedBearing, SpeedKmh = _eventData.Wind.SpeedKmh }; }
        }

        /// <summary>
        /// A new instance on each get; nothing is kept.
        /// </summary>
        public LandMarks LandMarks { get { return new LandMarks(); } }

        /// <summary>The fleet's placings at CurrentTrack's current time (none without boats); kept until InvalidatePlacings.</summary>
        public Placings GetPlacings(string fleet)
        {
            Placings placings;
            if (!_placings.TryGetValue(fleet, out placings))
            {
                // CurrentUtc is the time GotoTime went to until the next move, otherwise the
                // current fix's time; because GotoTime invalidates, a new time gives new placings.
                placings = new Placings(this, fleet, CurrentTrack == null ? DateTime.MinValue : CurrentTrack.CurrentUtc);
                _placings[fleet] = placings;
            }
            return placings;
        }

        /// <summary>
        /// Called by the EventData setter, Clear, LoadRace, OnTrackNavigation and Track's Navigate
        /// and GotoTime.
        /// </summary>
        public void InvalidatePlacings() { _placings.Clear(); }

        public LiveStatus Status { get; set; }

        public void RequestLiveUpdate()
        {
            // The name passed is "Race " plus the id, for example "Race 12".
            WebCloudService.Instance().LoadRaceWithAPI(this, RaceId, "Race " + RaceId);
        }

        public void StopNotifications() { _notificationsStopped = true; }

        public event TrackNavigationHandler TrackNavigationEvent;

        /// <summary>Called by Track.Navigate; raises TrackNavigationEvent unless stopped.</summary>
        internal void OnTrackNavigation(TrackData td, int oldIndex, int oldLeg, int oldTack, int newLeg, int newTack)
        {
            // Cleared before the event is raised, so any handler that reads placings gets them at
            // the new position.
            InvalidatePlacings();
            if (!_notificationsStopped && TrackNavigationEvent != null)
                TrackNavigationEvent(td, oldIndex, oldLeg, oldTack, newLeg, newTack);
        }

        /// <summary>Replaces event data, boats and tracks, race id and status from a Race element.</summary>
        public void LoadRace(XmlElement raceElement)
        {
            // The empty name leaves the event's context unchanged; a missing or non-numeric id
            // makes int.Parse throw before anything is loaded.
            Clear(int.Parse(raceElement.GetAttribute("id"), CultureInfo.InvariantCulture), "");
            switch (raceElement.GetAttribute("state"))
            {
                case "2": Status = LiveStatus.PreStart; break;
                case "1": Status = LiveStatus.Active; break;
                default: Status = LiveStatus.None; break;
            }
            // Without an Event child, the previous EventData stays in place, because Clear does
            // not reset it.
            var eventElement = raceElement["Event"];
            if (eventElement != null)
                EventData = new EventData(eventElement);
            // Only direct children count; the order of definitions follows the document.
            foreach (XmlElement stat in raceElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Stat"))
                _customStats.Add(new StatDictionary.StatDef { Key = stat.GetAttribute("key"), LongName = stat.GetAttribute("name") });
            foreach (XmlElement boat in raceElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Boat"))
            {
                // Only the exact value "false" marks a non-competitor, so a missing attribute
                // counts as a competitor.
                var trackee = new Trackee
                {
                    Name = boat.GetAttribute("name"),
                    Details = boat.GetAttribute("details"),
                    Fleet = boat.GetAttribute("fleet"),
                    IsCompetitor = boat.GetAttribute("competitor") != "false",
                    SpeedKmh = boat.Number("speedKmh", 0)
                };
                // Without a moniker, Moniker falls back to Name. SaveRace always writes Moniker,
                // so after a round trip the name is stored as an explicit moniker.
                if (boat.HasAttribute("moniker"))
                    trackee.Moniker = boat.GetAttribute("moniker");
                var fixes = new List<LogRecord>();
                foreach (XmlElement e in boat.ChildNodes.OfType<XmlElement>())
                {
                    // A missing course attribute gives the "" key, which FindHandicap uses as the
                    // default; a repeated course keeps the later element.
                    if (e.Name == "Handicap")
                        trackee.Handicaps[e.GetAttribute("course")] = (e.Number("tcc", 1.0), e.Number("tod", 0));
                    else if (e.Name == "Fix")
                    {
                        // Fixes are kept in document order, and Track.IndexAt and FindLegs read
                        // them in that order as ascending time.
                        var rec = new LogRecord
                        {
                            utc = e.Time("utc", DateTime.MinValue),
                            lat = e.Number("lat", 0),
                            lon = e.Number("lon", 0)
                        };
                        // Every other attribute is taken as a custom stat under its attribute
                        // name, whether or not a Stat element declares it; a non-numeric value
                        // throws.
                        foreach (XmlAttribute a in e.Attributes)
                            if (a.Name != "utc" && a.Name != "lat" && a.Name != "lon")
                                rec.Stats[a.Name] = double.Parse(a.Value, CultureInfo.InvariantCulture);
                        fixes.Add(rec);
                    }
                }
                // The Track built here sets each fix's Track and Index.
                _tracks.Add(new TrackData(this, trackee, fixes));
            }
            // Boats are added after EventData is set, so cached placings are dropped again here.
            InvalidatePlacings();
        }

        /// <summary>The race form: a Race document holding the Event element and each boat's fixes.</summary>
        public XmlDocument SaveRace()
        {
            var doc = new XmlDocument();
            XmlElement race = doc.CreateElement("Race");
            doc.AppendChild(race);
            race.SetAttribute("id", RaceId.ToString(CultureInfo.InvariantCulture));
            // The reverse of LoadRace's state mapping, so a save and reload keep the status.
            race.SetAttribute("state", Status == LiveStatus.PreStart ? "2" : Status == LiveStatus.Active ? "1" : "0");
            // Without event data there is no Event element, and a reload then keeps whatever
            // EventData the loading list already has.
            if (_eventData != null)
                race.AppendChild(_eventData.ToXml(doc));
            foreach (StatDictionary.StatDef def in _customStats)
            {
                XmlElement stat = race.Add("Stat");
                stat.SetAttribute("key", def.Key);
                stat.SetAttribute("name", def.LongName);
            }
            foreach (TrackData td in _tracks)
            {
                Trackee t = td.Trackee;
                XmlElement boat = race.Add("Boat");
                boat.SetAttribute("name", t.Name);
                boat.SetAttribute("details", t.Details);
                boat.SetAttribute("fleet", t.Fleet);
                boat.SetAttribute("moniker", t.Moniker);
                boat.SetAttribute("competitor", t.IsCompetitor ? "true" : "false");
                // Invariant formatting, so LoadRace's invariant parsing reads the values back
                // unchanged in any culture.
                boat.SetAttribute("speedKmh", t.SpeedKmh.ToString(CultureInfo.InvariantCulture));
                foreach (var h in t.Handicaps)
                {
                    XmlElement e = boat.Add("Handicap");
                    e.SetAttribute("course", h.Key);
                    e.SetAttribute("tcc", h.Value.Tcc.ToString(CultureInfo.InvariantCulture));
                    e.SetAttribute("tod", h.Value.Tod.ToString(CultureInfo.InvariantCulture));
                }
                Track track = td.CurrentTrack;
                for (int i = track.FirstIndex; i <= track.LastIndex; i++)
                {
                    LogRecord rec = track[i];
                    XmlElement fix = boat.Add("Fix");
                    fix.SetAttribute("utc", XmlForm.Time(rec.utc));
                    fix.SetAttribute("lat", rec.lat.ToString(CultureInfo.InvariantCulture));
                    fix.SetAttribute("lon", rec.lon.ToString(CultureInfo.InvariantCulture));
                    // Stats are written as attributes beside utc, lat and lon, which matches how
                    // LoadRace reads every other attribute back as a stat.
                    foreach (var s in rec.Stats)
                        fix.SetAttribute(s.Key, s.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return doc;
        }
    }
}
