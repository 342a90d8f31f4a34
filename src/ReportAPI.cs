using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using SelnoRa.Model;
using SelnoRa.Framework;
using System.IO;

namespace SelnoRa.Reports
{
   /// <summary>
   /// Entry point for the web service. Logs in, lists the account's races, and loads or creates
   /// RaceAPI objects. Results from the service arrive through HandleWcsComplete and are polled
   /// for.
   /// </summary>
   public class ReportAPI
   {
      /// <summary>
      /// Connect overwrites this default; it is passed to the race list request.
      /// </summary>
      private int _maxDaysOld = 14;
      private string _userName;
      private string _password;
      private int _loginRequest;
      private int _raceDataRequest;
      private bool _connectComplete;
      private TimeSpan _timeout;
      private WebCloudService.RaceData _raceData;
      private Dictionary<int, bool> _loadedTdLists = new Dictionary<int, bool>();
      private WebCloudService _wcs = WebCloudService.Instance();
      private WebClientId _webClient = WebClientId.Instance();

      public ReportAPI( string userName, string password, TimeSpan timeout )
      {
         _userName = userName;
         _password = password;
         _timeout = timeout;

         // Only this constructor subscribes to completion events. An object made with the
         // parameterless constructor never gets results, and Connect throws on it because the user
         // name is null.
         _wcs.RequestCompleteEvent += HandleWcsComplete;
      }

      /// <summary>
      /// With no credentials Connect throws; only the local CreateRace and LoadRaceFromLibrary
      /// calls are usable.
      /// </summary>
      public ReportAPI()
      { }

      /// <summary>
      /// Logs in and creates a list from the Race Data available with the login
      /// </summary>
      /// <param name="maxDaysOld">Limits data to races less than or equal to this number of days in the past.</param>
      /// <returns>True if successful</returns>
      public Task<bool> Connect(int maxDaysOld = 7)
      {
         _maxDaysOld = maxDaysOld;
         Task<bool> task = Task<bool>.Factory.StartNew(() =>
         {
            // A nonzero _loginRequest marks that a login was already sent, so each object can
            // connect only once.
            if (_userName != null && _loginRequest == 0)
            {
               _loginRequest = _wcs.Login(_userName, _password);
               DateTime tstart = DateTime.Now;
               // Polls every 500 ms until the timeout. A timeout returns false, but the login
               // keeps running and its late result can still set the race data.
               while (DateTime.Now < tstart + _timeout)
               {
                  Thread.Sleep(500);
                  lock (_loadedTdLists)
                     if (_connectComplete) return _raceData != null;
               }
            }
            else
            {
               if (_userName == null)
                  throw new Exception("Cannot Connect - Username and password were not supplied");
               throw new Exception("Attempt to connect twice using same ReportAPI object");
            }
            return false;
         });
         return task;
      }

      // Some useful static Track properties needed by reports
      public Settings.SpeedUnits SpeedUnits
      {
         get { return Settings.DefaultSpeedUnits; }
         set { Settings.DefaultSpeedUnits = value;}
      }

      public Settings.LengthUnits LengthUnits
      {
         get { return Settings.DefaultLengthUnits; }
         set { Settings.DefaultLengthUnits = value; }
      }

      /// <summary>
      /// Creates list of race id's from loaded race data
      /// </summary>
      /// <returns>Array of race id's</returns>
      public int[] ListAllRaceIds()
      {
         List<int> result = new List<int>();
         // Before a successful Connect this returns an empty array.
         if (_raceData != null)
            result.AddRange(from R in _raceData.races select R.raceid);
         result.Sort();
         return result.ToArray();
      }

      /// <summary>
      /// Creates list of races that started on a given date.
      /// </summary>
      /// <param name="localDate">The date the races started or will start.
      /// For example pass DateTime.Now to find todays races</param>
      /// <returns>A dictionary of race names and their race Id's.</returns>
      public IDictionary<int, string> ListRacesOnDate(DateTime localDate)
      {
         Dictionary<int, string> result = new Dictionary<int, string>();
         if (_raceData != null)
         {
            foreach (var r in _raceData.races)
            {
               DateTime startutc = r.GetStartUtc();
               // Compares local calendar dates, so a race starting just after UTC midnight can
               // land on the previous or next local date.
               if (startutc.ToLocalTime().Date == localDate.Date)
                  result.Add(r.raceid, r.name);
            }
         }
         return result;
      }

      /// <summary>
      /// Gets the meta information associated with an existing race.
      /// </summary>
      /// <param name="raceId">The id of the race.</param>
      /// <returns>The race's meta information, or a default value if the race is not found.</returns>
      public RaceData GetRaceMetaData(int raceId)
      {
         // A race that is not found gives a default RaceData whose raceid (0 unless 0 was asked
         // for) does not match, and LoadRace relies on this.
         RaceData result = new RaceData();
         if (_raceData != null)
         {
            var race = _raceData.races.FirstOrDefault(R => R.raceid == raceId);
            if (race != null)
            {
               result.rgid = race.rgid;
               result.raceid = race.raceid;
               result.name = race.name;
               result.state = (RaceState)race.state;
               result.startutc = race.GetStartUtc();
               result.endutc = race.GetEndUtc();
            }
         }
         return result;
      }

      /// <summary>
      /// Create a new race and populate it with locally known data.  Track data for each racer
      /// can then be added to this race with calls to RaceAPI.AddTrack or RaceAPI.ImportAbstractTrack.
      /// </summary>
      /// <param name="raceStartLocalTime">Warning time, local time, for the race's start.</param>
      /// <param name="raceSpan">The expected length of time for the race.</param>
      /// <param name="raceName">Optional common name for all participants.</param>
      /// <param name="referenceLat">Reference latitude of the race.</param>
      /// <param name="referenceLon">Reference longitude of the race.</param>
      /// <returns>The new race object which can be used for updating.</returns>
      public RaceAPI CreateRace(DateTime raceStartLocalTime, TimeSpan raceSpan, string raceName, double referenceLat, double referenceLon)
      {
         // The start time is passed as local time; the metadata below stores it converted to UTC.
         EventData eventData =  new EventData(EventData.EventType.Race, raceStartLocalTime, raceSpan, referenceLat, referenceLon);
         eventData.SetContext(raceName);
         TrackDataList tdList = new TrackDataList();
         tdList.EventData = eventData;
         RaceData meta = new RaceData();
         meta.name = raceName;
         meta.startutc = raceStartLocalTime.ToUniversalTime();
         meta.endutc = meta.startutc + raceSpan;
         meta.state = RaceState.NotPublished;
         RaceAPI api = new RaceAPI(tdList, meta, _timeout);
         return api;
      }

      /// <summary>
      /// Loads a race from SelnoRa's library of races.
      /// </summary>
      /// <param name="raceLocalDate">The common date of the races,i.e. midnight of first day. 
      /// This is the local date and should be the one as seen in SelnoRa's race library.
      /// The "Properties" page can be helpful to find this date.</param>
      /// <param name="raceName">Name of race as seen in SelnoRa</param>
      /// <returns>The race object, or null if the race's data file does not exist.</returns>
      public RaceAPI LoadRaceFromLibrary(DateTime raceLocalDate, string raceName)
      {
         // Returns null when no event file exists for this date and name.
         string path = TrackLibrary.GetEventDataPath(TrackLibrary.CreateEventPath(raceLocalDate, raceName));
         if (!File.Exists(path))
            return null;
         EventData eventData = new EventData(path);
         eventData.SetContext(raceName);
         TrackDataList tdList = new TrackDataList();
         tdList.EventData = eventData;
         
         RaceData meta = new RaceData();
         meta.name = raceName;
         meta.startutc = eventData.StartTime;
         meta.endutc = meta.startutc + eventData.Span;
         meta.state = RaceState.NotPublished;
         RaceAPI api = new RaceAPI(tdList, meta, _timeout);
         return api;
      }

      /// <summary>
      /// Loads a race from the web service for inventory or for further merging with local data.
      /// The Connect method must be called first.
      /// </summary>
      /// <param name="raceId">The id of the race to load</param>
      /// <returns>A task that will supply a RaceAPI object for managing the data.<br/>
      /// If the raceId is not found in the Database then Result property will be null.</returns>
      public Task<RaceAPI> LoadRace(int raceId)
      {
         Task<RaceAPI> task = Task<RaceAPI>.Factory.StartNew(() =>
         {
            RaceData meta = GetRaceMetaData(raceId);
            // Only races in the list loaded by Connect can be downloaded; others give a null
            // result straight away.
            if (meta.raceid != raceId) return null;
            TrackDataList tdList = new TrackDataList();
            // The list carries the race id; the completion handler records the download under
            // this request's id.
            tdList.Clear(raceId,"");
            int request = _wcs.LoadRaceWithAPI(tdList, raceId, "Race " + raceId);
            DateTime tstart = DateTime.Now;
            while (DateTime.Now < tstart + _timeout)
            {
               Thread.Sleep(500);
               lock (_loadedTdLists)
               {
                  // Each result entry is removed once read, and a later LoadRace of the same race
                  // (or a live update) has its own request id, so this waits for its own download.
                  if (_loadedTdLists.ContainsKey(request))
                  {
                     bool result = _loadedTdLists[request];
                     _loadedTdLists.Remove(request);
                     // A failed download gives null, the same as a timeout.
                     return result ? new RaceAPI(tdList, meta, _timeout) : null;
                  }
               }
            }
            return null;
         });
         return task;
      }

      #region Private Methods

      /// <summary>
      /// Called when a web service request finishes. It sends the race list request after a
      /// successful login and records each result that the polling loops wait for.
      /// </summary>
      private void HandleWcsComplete(WebCloudConnection wcc, object context)
      {
         if (wcc.Id == _loginRequest)  // Result of our login request
         {
            if (wcc.StatusCode == HttpStatusCode.OK)
               _raceDataRequest = WebCloudService.Instance().GetUserRaceData(_userName, true, _maxDaysOld);
            else
               _connectComplete = true;
         }
         else if (wcc.Id == _raceDataRequest)  // Result of our request to list races on account
         {
            lock (_loadedTdLists)
            {
               if (wcc.StatusCode == HttpStatusCode.OK && context is WebCloudService.RaceData)
                  _raceData = context as WebCloudService.RaceData;
               _connectComplete = true;
            }
         }
         else if (wcc.ServiceType == WebServer.ServiceType.LoadRaceById)    // Result of a race download request (we don't use context here)
         {
            lock (_loadedTdLists)
            {
               // Recorded under the request id that LoadRaceWithAPI returned.
               _loadedTdLists[wcc.Id] = wcc.StatusCode == HttpStatusCode.OK;
            }
         }
      }

      #endregion

   }
}
