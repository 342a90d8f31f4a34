using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SelnoRa.Model;

namespace SelnoRa.Framework
{
    public static class WebServer
    {
        public enum ServiceType { Login, GetUserRaceData, LoadRaceById, SetRace }

        /// <summary>The service's base URL: env SELNORA_SERVICE_URL, default http://localhost:8765/.</summary>
        public static Uri BaseUri
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("SELNORA_SERVICE_URL");
                if (string.IsNullOrEmpty(url))
                    url = "http://localhost:8765/";
                return new Uri(url.EndsWith("/") ? url : url + "/");
            }
        }
    }

    public class WebCloudConnection
    {
        public int Id { get; set; }
        public WebServer.ServiceType ServiceType { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public object Context { get; set; }
    }

    public enum PublishState { Private_Only, What_You_See, Postponed }

    /// <summary>What an upload asks of the service; kept in EventData.UploadParms.</summary>
    public class UploadRaceParms
    {
        public UploadRaceParms(int clientId, string name, string description, bool locked, bool isPrivate,
                               int raceId, int rgid, int sequence, bool replaceTracks, PublishState state, string message)
        {
            ClientId = clientId;
            Name = name;
            Description = description;
            Locked = locked;
            Private = isPrivate;
            RaceId = raceId;
            Rgid = rgid;
            Sequence = sequence;
            ReplaceTracks = replaceTracks;
            State = state;
            Message = message;
        }
        public int ClientId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Locked { get; set; }
        public bool Private { get; set; }
        /// <summary>0 asks for a new race.</summary>
        public int RaceId { get; set; }
        public int Rgid { get; set; }
        public int Sequence { get; set; }
        /// <summary>Drops the stored tracks even when the upload has none.</summary>
        public bool ReplaceTracks { get; set; }
        public PublishState State { get; set; }
        /// <summary>Shown to viewers of a postponed race.</summary>
        public string Message { get; set; }
    }

    /// <summary>The client id that the last login reply gave (0 until then).</summary>
    public class WebClientId
    {
        private static readonly WebClientId _instance = new WebClientId();
        public static WebClientId Instance() { return _instance; }
        public int ClientId { get; set; }
    }

    /// <summary>
    /// Client of the race web service. Each call returns a request id at once, runs the request in
    /// the background and raises RequestCompleteEvent when the reply (or a failure) arrives.
    /// </summary>
    public class WebCloudService
    {
        public class RaceData
        {
            public class Race
            {
                public int raceid;
                public int rgid;
                public string name;
                public int state;
                internal DateTime startUtc;
                internal DateTime endUtc;
                public DateTime GetStartUtc() { return startUtc; }
                public DateTime GetEndUtc() { return endUtc; }
            }
            public List<Race> races = new List<Race>();
        }

        public delegate void RequestCompleteHandler(WebCloudConnection wcc, object context);
        public event RequestCompleteHandler RequestCompleteEvent;

        private static readonly WebCloudService _instance = new WebCloudService();
        private static readonly HttpClient _http = new HttpClient();
        private int _lastId;

        public static WebCloudService Instance() { return _instance; }

        /// <summary>Logs in; the reply's client id goes to WebClientId.</summary>
        public int Login(string user, string password)
        {
            return Send(WebServer.ServiceType.Login, "login?user=" + Uri.EscapeDataString(user) +
                        "&password=" + Uri.EscapeDataString(password ?? ""), null, null, reply =>
            {
                WebClientId.Instance().ClientId = int.Parse(reply, CultureInfo.InvariantCulture);
                return null;
            });
        }

        /// <summary>
        /// Lists the user's races that start at most maxDaysOld days ago or later; the context is a
        /// RaceData. The stand-in service keeps no shared races, so includeShared changes nothing.
        /// </summary>
        public int GetUserRaceData(string user, bool includeShared, int maxDaysOld)
        {
            string query = "races?client=" + WebClientId.Instance().ClientId + "&user=" + Uri.EscapeDataString(user) +
                           "&days=" + maxDaysOld;
            return Send(WebServer.ServiceType.GetUserRaceData, query, null, null, reply =>
            {
                var data = new RaceData();
                var doc = new XmlDocument();
                doc.LoadXml(reply);
                foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("Race"))
                {
                    var race = new RaceData.Race();
                    race.name = e.GetAttribute("name");
                    int.TryParse(e.GetAttribute("id"), out race.raceid);
                    int.TryParse(e.GetAttribute("rgid"), out race.rgid);
                    int.TryParse(e.GetAttribute("state"), out race.state);
                    race.startUtc = ParseUtc(e.GetAttribute("start"));
                    race.endUtc = ParseUtc(e.GetAttribute("end"));
                    data.races.Add(race);
                }
                return data;
            });
        }

        /// <summary>Downloads a race into tdList (tdList.LoadRace); the context is tdList, also on failure.</summary>
        public int LoadRaceWithAPI(TrackDataList tdList, int raceId, string description)
        {
            string query = "race?client=" + WebClientId.Instance().ClientId + "&id=" + raceId;
            return Send(WebServer.ServiceType.LoadRaceById, query, null, tdList, reply =>
            {
                var doc = new XmlDocument();
                doc.LoadXml(reply);
                tdList.LoadRace(doc.DocumentElement);
                return tdList;
            });
        }

        /// <summary>
        /// Uploads the race form of tdList with parms (stored in its EventData.UploadParms); the
        /// context is the reply text, e.g. "Race saved (12)".
        /// </summary>
        public int UploadRace(TrackDataList tdList, UploadRaceParms parms)
        {
            tdList.EventData.UploadParms = parms;
            string query = string.Format(CultureInfo.InvariantCulture,
                "race?client={0}&id={1}&rgid={2}&sequence={3}&locked={4}&private={5}&replaceTracks={6}&state={7}&message={8}",
                parms.ClientId, parms.RaceId, parms.Rgid, parms.Sequence, parms.Locked, parms.Private, parms.ReplaceTracks,
                parms.State, Uri.EscapeDataString(parms.Message ?? ""));
            return Send(WebServer.ServiceType.SetRace, query, tdList.SaveRace().OuterXml, null, reply => reply);
        }

        private static DateTime ParseUtc(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Starts the request (a GET, or a POST of body) and returns its id; on an OK reply the
        /// context is readReply(reply text). No reply, or one that can't be read, gives ServiceUnavailable.
        /// </summary>
        private int Send(WebServer.ServiceType type, string pathAndQuery, string body, object context, Func<string, object> readReply)
        {
            var wcc = new WebCloudConnection { Id = Interlocked.Increment(ref _lastId), ServiceType = type, Context = context };
            Uri uri = new Uri(WebServer.BaseUri, pathAndQuery);
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage response = body == null ? await _http.GetAsync(uri)
                           : await _http.PostAsync(uri, new StringContent(body, Encoding.UTF8, "application/xml")))
                    {
                        string reply = await response.Content.ReadAsStringAsync();
                        wcc.StatusDescription = response.ReasonPhrase;
                        if (response.StatusCode == HttpStatusCode.OK)
                            wcc.Context = readReply(reply);
                        wcc.StatusCode = response.StatusCode;
                    }
                }
                catch (Exception e)
                {
                    wcc.StatusCode = HttpStatusCode.ServiceUnavailable;
                    wcc.StatusDescription = e.Message;
                }
                RequestCompleteEvent?.Invoke(wcc, wcc.Context);
            });
            return wcc.Id;
        }
    }
}
