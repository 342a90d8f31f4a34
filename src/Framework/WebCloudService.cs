using System;
using System.Collections.Generic;
using System.Net;
using SelnoRa.Model;

namespace SelnoRa.Framework
{
    public static class WebServer
    {
        public enum ServiceType { Login, GetUserRaceData, LoadRaceById, SetRace }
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

    public class UploadRaceParms
    {
        public UploadRaceParms(int clientId, string name, string description, bool locked, bool isPrivate,
                               int raceId, int rgid, int sequence, bool replaceTracks, PublishState state, string message)
        { throw new NotImplementedException(); }
        public bool Locked { get; set; }
        public bool Private { get; set; }
    }

    public class WebClientId
    {
        public static WebClientId Instance() { throw new NotImplementedException(); }
        public int ClientId { get; set; }
    }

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
                public DateTime GetStartUtc() { throw new NotImplementedException(); }
                public DateTime GetEndUtc() { throw new NotImplementedException(); }
            }
            public List<Race> races = new List<Race>();
        }

        public delegate void RequestCompleteHandler(WebCloudConnection wcc, object context);
        public event RequestCompleteHandler RequestCompleteEvent;

        public static WebCloudService Instance() { throw new NotImplementedException(); }
        public int Login(string user, string password) { throw new NotImplementedException(); }
        public int GetUserRaceData(string user, bool includeShared, int maxDaysOld) { throw new NotImplementedException(); }
        public int LoadRaceWithAPI(TrackDataList tdList, int raceId, string description) { throw new NotImplementedException(); }
        public int UploadRace(TrackDataList tdList, UploadRaceParms parms) { throw new NotImplementedException(); }
    }
}
