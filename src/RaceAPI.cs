/*
 * Wraps a loaded TrackDataList and its RaceData so callers can do several things with the event:
 * read and edit its settings, marks and track points, produce reports, and publish, postpone or
 * republish it through the web cloud service. Most properties read or write straight through to
 * _tdList.EventData, so changes land on the loaded event itself. Each publish method starts a task
 * that calls UploadRace, keeps the returned connection id, and polls _publishResults every 500 ms.
 * The polling stops when HandleWcsComplete stores a parsed result under that id, or when the
 * timeout passes. A 30 second timer requests live updates while the event is pre-start and stops
 * once the status is neither pre-start nor active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Construction is internal; each instance subscribes to the service's completion event and the
    /// list's navigation event in its constructor.
    /// </summary>
    public class RaceAPI
    {
        private TrackDataList _tdList;
        private RaceData _raceData;
        /// <summary>
        /// Fires every 30000 ms; HandleTimerElapsed decides on each tick whether to request a live
        /// update or stop the timer.
        /// </summary>
        private Timer _timer = new Timer(30000);
        /// <summary>
        /// The constructor subscribes to this instance's RequestCompleteEvent, so the SetRace
        /// completions it reports are written into _publishResults keyed by connection id.
        /// </summary>
        private WebCloudService _wcs = WebCloudService.Instance();
        /// <summary>
        /// Written by the completion handler and polled by the publish tasks on other threads, so
        /// all access holds the lock on this dictionary.
        /// </summary>
        private Dictionary<int, int> _publishResults = new Dictionary<int, int>(); // connection ID to the result parsed from the Publish response
        /// <summary>
        /// How long each publish task polls for its result before returning its failure value; set
        /// once by the constructor.
        /// </summary>
        private TimeSpan _timeout;

        /// <summary>
        /// Pairs the yacht class with an average wind speed in whole km/h; the Info property builds
        /// and applies it.
        /// </summary>
        public struct RaceInfo
        {
            public string YachtClass;
            public int AvgWindSpeedKmh;

            public RaceInfo(string yachtClass, int avgWindSpeedKmh)
            {
                YachtClass = yachtClass;
                AvgWindSpeedKmh = avgWindSpeedKmh;
            }
        }

        /// <summary>
        /// One fix of a track; Index holds the track's own record index, counting from FirstIndex,
        /// not a position in the list.
        /// </summary>
        public struct TrackPoint
        {
            public readonly int Index;
            public readonly DateTime Utc;
            public readonly double Lat;
            public readonly double Lon;

            public TrackPoint(int index, DateTime utc, double lat, double lon)
            {
                Index = index;
                Utc = utc;
                Lat = lat;
                Lon = lon;
            }
        }

        /// <summary>
        /// Public view of EventData.EventType; the EventType property maps between the two.
        /// </summary>
        public enum RaceType
        {
            YachtRace = 0,
            GeneralRace = 1,
            NavigationRally = 2,
            Training = 3
        }

        /// <summary>
        /// Hidden maps to PublishState.Private_Only; Private and Public both use What_You_See and
        /// differ only in the private flag passed in UploadRaceParms.
        /// </summary>
        public enum PublishVisibility
        {
            Hidden = 0,
            Private = 1,
            Public = 2
        }

        /// <summary>
        /// Wires the timer, the service event and the track navigation event, then calls EndCourse
        /// on the list. The auto-update timer starts only when the list has EventData, a nonzero
        /// RaceId and a live status other than None.
        /// </summary>
        internal RaceAPI(TrackDataList tdList, RaceData raceData, TimeSpan timeOut)
        {
            _tdList = tdList;
            _raceData = raceData;
            _timeout = timeOut;
            _timer.Elapsed += HandleTimerElapsed;
            _wcs.RequestCompleteEvent += HandleWcsComplete;
            _tdList.TrackNavigationEvent += HandleTrackNavigation;

            _tdList.EndCourse();

            // Kick off 30s auto-update timer
            if (_tdList.EventData != null && _tdList.RaceId != 0 &&
                _tdList.Status != TrackDataList.LiveStatus.None)
            {
                _timer.Start();
            }
        }

        public RaceData LoadedRaceMetaData
        {
            get
            {
                return _raceData;
            }
        }

        /// <summary>
        /// Unknown EventData types read as YachtRace; the setter ignores values outside the four
        /// named RaceType members.
        /// </summary>
        public RaceType EventType
        {
            get
            {
                switch (_tdList.EventType)
                {
                    case EventData.EventType.General:
                        return RaceType.GeneralRace;
                    case EventData.EventType.Training:
                        return RaceType.Training;
                    case EventData.EventType.Rally:
                        return RaceType.NavigationRally;
                    case EventData.EventType.Race:
                    default:
                        return RaceType.YachtRace;
                }
            }
            set
            {
                switch (value)
                {
                    case RaceType.GeneralRace:
                        _tdList.EventData.ChangeEventType(EventData.EventType.General);
                        break;
                    case RaceType.Training:
                        _tdList.EventData.ChangeEventType(EventData.EventType.Training);
                        break;
                    case RaceType.NavigationRally:
                        _tdList.EventData.ChangeEventType(EventData.EventType.Rally);
                        break;
                    case RaceType.YachtRace:
                        _tdList.EventData.ChangeEventType(EventData.EventType.Race);
                        break;
                }
            }
        }

        public string StartAnalysisMode
        {
            get
            {
                // Returns the StartMode name; feeding it back to the setter round-trips, since
                // "Free" matches case-insensitively and every other string becomes InSequence.
                return _tdList.EventData.StartAnalysisMode.ToString();
            }
            set
            {
                // Case-insensitive: "FREE" selects Free, while any other text, including an empty
                // string, selects InSequence; a null value throws on ToLower.
                switch (value.ToLower())
                {
                    case "free":
                        _tdList.EventData.StartAnalysisMode = EventData.StartMode.Free; break;
                    default:
                        _tdList.EventData.StartAnalysisMode = EventData.StartMode.InSequence; break;
                }
            }
        }

        /// <summary>
        /// Reads and writes the course stored under the empty name passed to GetCourseString and
        /// SetCourse; the setter hands the list's LandMarks to SetCourse along with the new course
        /// string.
        /// </summary>
        public string Course
        {
            get
            {
                return _tdList.EventData.GetCourseString("");
            }
            set
            {
                LandMarks landMarks = _tdList.LandMarks;
                _tdList.EventData.SetCourse("", value, landMarks);
            }
        }

        /// <summary>
        /// Get/set whether finish is at the start. Note that this property
        /// is not maintained in the EventData. It is expected to be preserved
        /// in software that can edit event properties and is external to SelnoRa. Setting
        /// this to true will cause the finish location to be matched to the starting location.
        /// </summary>
        public bool FinishAtStart
        {
            get
            {
                return _tdList.EventData.FinishAtStart;
            }
            set
            {
                _tdList.EventData.FinishAtStart = value;
            }
        }

        /// <summary>
        /// Returns whether a finish time on station is set.
        /// </summary>
        public bool IsSetFinishTimeOnStation
        {
            get
            {
                return _tdList.EventData.IsSetFinishTimeOnStation;
            }
        }

        /// <summary>
        /// Returns a UTC time of the finish time on station. DateTime.MinValue if this
        /// time is not set.
        /// </summary>
        public DateTime FinishTimeOnStation
        {
            get
            {
                return _tdList.EventData.FinishTimeOnStation;
            }
            set
            {
                _tdList.EventData.FinishTimeOnStation = value;
            }
        }

        /// <summary>
        /// A second view of StartAnalysisMode: true exactly when the mode is Free, so this property
        /// and StartAnalysisMode always change together.
        /// </summary>
        public bool OpenStart
        {
            get
            {
                return _tdList.EventData.StartAnalysisMode == EventData.StartMode.Free;
            }
            set
            {
                _tdList.EventData.StartAnalysisMode = value ? EventData.StartMode.Free : EventData.StartMode.InSequence;
            }
        }

        public RaceInfo Info
        {
            get
            {
                // Wind speed is cast to int on read, so a stored 12.9 km/h reads back as 12.
                return new RaceInfo(_tdList.EventData.YachtClass,
                                    (int)_tdList.EventData.Wind.SpeedKmh);
            }
            set
            {
                _tdList.EventData.YachtClass = value.YachtClass;
                _tdList.EventData.Wind.SpeedKmh = value.AvgWindSpeedKmh;
            }
        }

        /// <summary>
        /// List of track points grouped by trackee name
        /// </summary>
        public Dictionary<string, List<TrackPoint>> TrackPoints
        {
            // Builds a new dictionary on every read, copying each track from FirstIndex to
            // LastIndex inclusive.
            get
            {
                var dict = new Dictionary<string, List<TrackPoint>>();

                for (int i = 0; i < _tdList.Count; ++i)
                {
                    var trackData = _tdList[i];
                    var track = trackData.CurrentTrack;
                    var points = new List<TrackPoint>(track.Count);
                    for (int j = track.FirstIndex; j <= track.LastIndex; ++j)
                    {
                        var rec = track[j];
                        points.Add(new TrackPoint(j, rec.utc, rec.lat, rec.lon));
                    }
                    // A name already present is keyed as "Name: i" with the list index; for
                    // example, two trackees named Ace at indices 0 and 3 yield the keys "Ace" and
                    // "Ace: 3".
                    if (dict.ContainsKey(trackData.Trackee.Name))
                    {
                        dict[string.Format("{0}: {1}", trackData.Trackee.Name, i)] = points;
                    }
                    else
                    {
                        dict[trackData.Trackee.Name] = points;
                    }
                }

                return dict;
            }
        }

        public static string[] ListRaceReports()
        {
            return ReportFactory.ListReports(EventData.EventType.Race);
        }

        public static string[] ListGeneralRaceReports()
        {
            return ReportFactory.ListReports(EventData.EventType.General);
        }

        /// <summary>
        /// Returns the formatter's Document directly, without calling CreateReport; any reporter
        /// whose Formatter is not a DesktopReportFormatter raises InvalidProgramException.
        /// </summary>
        public XmlDocument CreateXmlReport(string reportName)
        {
            var report = ReportFactory.CreateReporter(_tdList, reportName);
            var writer = report.Formatter as DesktopReportFormatter;

            if (writer == null)
            {
                throw new InvalidProgramException("Unable to retrieve DesktopReportFormatter");
            }

            return (writer.Document);
        }

        /// <summary>
        /// Uses the same reporter lookup as CreateXmlReport, but renders the report to HTML text
        /// through CreateReport.
        /// </summary>
        public string CreateHtmlReport(string reportName)
        {
            var report = ReportFactory.CreateReporter(_tdList, reportName);

            return (report.CreateReport(ReportOutputFormat.HTML));
        }

        public void SaveToLibrary()
        {
            var tl = new TrackLibrarian();
            tl.SaveEvent(_tdList);
        }

        /// <summary>
        /// Resolves a mark name in up to three stages. In a training event, the fixed names
        /// StartBoat, StartPin, FinishBoat and FinishPin pick the A or B end of the start or finish
        /// gate. Any other name goes to GetMark, and failing that, the ends of each gate are
        /// searched. Returns null when nothing matches.
        /// </summary>
        private CourseMark FindMarkWithName(string markName)
        {
            CourseMark mark;
            // special case for gate names in configuring training events. FR number 1190
            if (_tdList.EventType == EventData.EventType.Training)
            {
                switch (markName)
                {
                    case @"StartBoat":
                        return (_tdList.EventData.Start as GateMark).GateA;
                    case @"StartPin":
                        return (_tdList.EventData.Start as GateMark).GateB;
                    case @"FinishBoat":
                        return (_tdList.EventData.Finish as GateMark).GateA;
                    case @"FinishPin":
                        return (_tdList.EventData.Finish as GateMark).GateB;
                }
            }
            mark = _tdList.EventData.GetMark(markName);

            if (mark == null)
            {
                // Only GateMark entries are searched, in ListMarks order, and the first gate that
                // matches wins.
                foreach (var m in _tdList.EventData.ListMarks().Where(M => M is GateMark))
                {
                    var g = m as GateMark;
                    // A trailing dash names a gate's A end and a leading dash its B end: for a
                    // gate with ends "G1" and "G2", both "G1" and "G1-" return GateA, while "G2"
                    // and "-G2" return GateB.
                    if (g.GateA.Name == markName || (markName.EndsWith("-") && g.GateA.Name + "-" == markName))
                    {
                        mark = g.GateA;
                        break;
                    }
                    else if (g.GateB.Name == markName || (markName.StartsWith("-") && "-" + g.GateB.Name == markName))
                    {
                        mark = g.GateB;
                        break;
                    }
                }
            }

            return mark;
        }

        public Tuple<double, double> GetMarkLocation(string markName)
        {
            var mark = FindMarkWithName(markName);

            // Returns (Lat, Lon), or null when the name resolves to no mark.
            return mark == null ? null : new Tuple<double, double>(mark.Lat, mark.Lon);
        }

        /// <summary>
        /// An unknown name is ignored without error; otherwise the mark is laid at the given
        /// position and flagged as laid.
        /// </summary>
        public void LayMarkAtLocation(string markName, double lat, double lon)
        {
            var mark = FindMarkWithName(markName);

            if (mark != null)
            {
                mark.Lay(lat, lon);
                mark.IsLaid = true;
            }
        }

        /// <summary>
        /// Start live updating the loaded event. Publish initializes the live tracking service 
        /// using the current event data and begins updating its status. Publish must
        /// be called in order to create a Live Tracking Update Link, but once created,
        /// subsequent calls to RaceAPI.Publish may be used to change its status.
        /// The method returns the id reported by the service, -1 if the service
        /// reported an error, or 0 if no result arrived within the timeout.
        /// </summary>
        /// <param name="locked">Lock update link</param>
        /// <param name="visibility">Publicly visible PublishVisibility.Public, PublishVisibility.Private or hidden PublishVisibility.Hidden</param>
        public Task<int> Publish(bool locked, PublishVisibility visibility, int rgid=0, int raceNum=1)
        {
            // The whole upload and wait runs inside a task; with no client id (0), the task
            // returns 0 at once without uploading.
            Task<int> t = Task<int>.Factory.StartNew(() =>
                                {
                                    int clientId = WebClientId.Instance().ClientId;
                                    bool priv = visibility == PublishVisibility.Private;
                                    // Hidden publishes with PublishState.Private_Only; Private and
                                    // Public both use What_You_See and differ only through the
                                    // priv flag.
                                    PublishState pubstate = visibility == PublishVisibility.Hidden ? PublishState.Private_Only : PublishState.What_You_See;

                                    if (clientId != 0)
                                    {
                                        // Passes 0 where Postpone and RePublish pass the stored
                                        // race id, uses the event's NameContext as the name, and
                                        // passes rgid and raceNum as given.
                                        var publishParms = new UploadRaceParms(clientId, _tdList.EventData.NameContext, "", locked, priv, 0, rgid, raceNum, false, pubstate, "");
                                        // UploadRace returns the connection id that
                                        // HandleWcsComplete later uses as the key in
                                        // _publishResults.
                                        int id = _wcs.UploadRace(_tdList, publishParms);

                                        var begin = DateTime.Now;

                                        // Polls every 500 ms, so a result is seen up to half a
                                        // second after it arrives; with a 10 s timeout, about 20
                                        // checks are made.
                                        while (DateTime.Now < begin + _timeout)
                                        {
                                            System.Threading.Thread.Sleep(500);

                                            lock (_publishResults)
                                            {
                                                if (_publishResults.ContainsKey(id))
                                                {
                                                    var res = _publishResults[id];
                                                    // Removing the entry consumes it, so each id's
                                                    // result is taken once; the value is -1 when the
                                                    // service reported an error.
                                                    _publishResults.Remove(id);
                                                    return res;
                                                }
                                            }
                                        }
                                    }

                                    return 0;
                                });

            return t;
        }

        /// <see cref="RaceAPI.Publish(bool, PublishVisibility, int, int)" />
        public Task<int> Publish(bool locked, bool isPrivate, int rgid = 0, int raceNum = 1)
        {
            var visibility = isPrivate ? PublishVisibility.Private : PublishVisibility.Public;

            return Publish(locked, visibility, rgid, raceNum);
        }

        /// <summary>
        /// Set the postpone status of the loaded event. When postponed, the
        /// live tracking state will be set to None, and a message
        /// presented to the live tracking user.
        /// </summary>
        /// <param name="raceData">Race meta data, obtained from WebCloudService.GetRaceInfo</param>
        /// <param name="message">The message to show</param>
        public Task<bool> Postpone(RaceData raceData, string message)
        {
            Task<bool> t = Task<bool>.Factory.StartNew(() =>
                        {
                            int clientId = WebClientId.Instance().ClientId;

                            // Requires a stored race id and a client id; otherwise the task
                            // returns false without uploading.
                            if (raceData.raceid != 0 && clientId != 0)
                            {
                                UploadRaceParms uploadParms = _tdList.EventData.UploadParms;
                                // Keeps the Locked and Private flags from the event's last
                                // UploadParms, defaulting both to false when none are stored, and
                                // sends PublishState.Postponed together with the message.
                                UploadRaceParms publishParms = new UploadRaceParms(clientId, raceData.name, "", uploadParms != null ? uploadParms.Locked : false,
                                                      uploadParms != null ? uploadParms.Private : false,
                                                      raceData.raceid, raceData.rgid, raceData.sequence, false,
                                                      PublishState.Postponed, message);
                                int id = _wcs.UploadRace(_tdList, publishParms);

                                var begin = DateTime.Now;

                                while (DateTime.Now < begin + _timeout)
                                {
                                    System.Threading.Thread.Sleep(500);

                                    lock (_publishResults)
                                    {
                                        if (_publishResults.ContainsKey(id))
                                        {
                                            var res = _publishResults[id];
                                            _publishResults.Remove(id);
                                            // Success means the completion handler parsed an id
                                            // from the response; -1 marks a failed or unparsable
                                            // response.
                                            return res != -1;
                                        }
                                    }
                                }
                            }

                            return false;
                        });

            return t;
        }

        /// <summary>
        /// Republish the loaded event.
        /// Republish initializes the live tracking service 
        /// using the current event data and begins updating its status. (See also Publish)
        /// </summary>
        /// <param name="raceData">Race metadata</param>
        /// <param name="locked">Lock update link</param>
        /// <param name="visibility">Publicly visible PublishVisibility.Public, PublishVisibility.Private or hidden PublishVisibility.Hidden</param>
        public Task<bool> RePublish( RaceData raceData, bool locked, PublishVisibility visibility, bool replaceTracks=false)
        {
            // Visibility is resolved before the task starts, in the same way as in Publish.
            bool isPrivate = visibility == PublishVisibility.Private;
            PublishState pubState = visibility == PublishVisibility.Hidden ? PublishState.Private_Only : PublishState.What_You_See;
            Task<bool> t = Task<bool>.Factory.StartNew(() =>
                                { 
                                    int clientId = WebClientId.Instance().ClientId;

                                    if (raceData.raceid != 0 && clientId != 0)
                                    {
                                        var uploadParms = new UploadRaceParms(clientId, raceData.name, "", locked, isPrivate,
                                                              raceData.raceid, raceData.rgid, raceData.sequence, replaceTracks, pubState, "");
                                        // These writes change the loaded event's own EventData,
                                        // which the upload below shares, so the new start and span
                                        // stay after the call; a race from 13:00 to 15:30 UTC
                                        // gives a span of 2:30.
                                        _tdList.EventData.StartLocalTime = raceData.startutc.ToLocalTime();
                                        _tdList.EventData.Span = raceData.endutc - raceData.startutc;
                                        // Uploads a fresh TrackDataList instead of _tdList itself:
                                        // its notifications are stopped, it is cleared under the
                                        // race id, and it is given the loaded EventData.
                                        // replaceTracks is passed through in UploadRaceParms.
                                        var eventClone = new TrackDataList();
                                        eventClone.StopNotifications();
                                        eventClone.Clear(raceData.raceid, string.Empty);
                                        eventClone.EventData = _tdList.EventData;
                                        int id = _wcs.UploadRace(eventClone, uploadParms);

                                        var begin = DateTime.Now;

                                        while (DateTime.Now < begin + _timeout)
                                        {
                                            System.Threading.Thread.Sleep(500);

                                            lock (_publishResults)
                                            {
                                                if (_publishResults.ContainsKey(id))
                                                {
                                                    var res = _publishResults[id];
                                                    _publishResults.Remove(id);
                                                    return res != -1;
                                                }
                                            }
                                        }
                                    }

                                    return false;
                                });
            return t;
        }

        /// <see cref="RaceAPI.RePublish(RaceData, bool, PublishVisibility, bool)" />  
        public Task<bool> RePublish(RaceData raceData, bool locked, bool isPrivate, bool replaceTracks=false)
        {
            var visibility = isPrivate ? PublishVisibility.Private : PublishVisibility.Public;

            return RePublish(raceData, locked, visibility, replaceTracks);
        }

        /// <summary>
        /// Runs on a timer thread every 30 s. PreStart requests a live update, Active keeps the
        /// timer running with no request, and any other status stops it. Nothing happens while
        /// EventData is null.
        /// </summary>
        private void HandleTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_tdList.EventData != null)
            {
                switch (_tdList.Status)
                {
                    case TrackDataList.LiveStatus.Active:
                        break;
                    case TrackDataList.LiveStatus.PreStart:
                        _tdList.RequestLiveUpdate();
                        break;
                    default:
                        _timer.Stop();
                        break;
                }
            }
        }

        /// <summary>
        /// Handles only SetRace completions. The result defaults to -1 and, when the status is OK,
        /// becomes the integer between the first '(' and the first ')' of the context string; for
        /// example, "Saved (1234)" gives 1234. A '(' at position 0, a missing ')' or non-numeric
        /// text leaves -1.
        /// </summary>
        private void HandleWcsComplete(WebCloudConnection wcc, object context)
        {
            if (wcc.ServiceType == WebServer.ServiceType.SetRace)
            {
                var parseId = -1;

                if (wcc.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var s = context as String;

                    if (s != null)
                    {
                        var lParen = s.IndexOf('(');
                        var rParen = s.IndexOf(')');

                        if (lParen > 0 && rParen > lParen)
                        {
                            if (!int.TryParse(s.Substring(lParen + 1, rParen - (lParen + 1)), out parseId))
                                parseId = -1;
                        }
                    }
                }

                // Dictionary.Add throws if an entry for the same connection id is still waiting;
                // this lock pairs with the polling inside the publish tasks.
                lock (_publishResults)
                    _publishResults.Add(wcc.Id, parseId);

                if (parseId == -1)
                {
                    System.Diagnostics.Trace.WriteLine("Publish error: " + wcc.StatusDescription);
                }
            }
        }

        private void HandleTrackNavigation(TrackData trackData,
                                           int oldIndex, int oldLeg, int oldTack,
                                           int newLeg, int newTack)
        {

        }
    }
}
