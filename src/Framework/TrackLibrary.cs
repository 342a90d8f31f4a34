using System;
using SelnoRa.Model;

namespace SelnoRa.Framework
{
    public static class TrackLibrary
    {
        /// <summary>The library's root folder, from the SELNORA_LIBRARY environment variable.</summary>
        public static string RootDir { get { throw new NotImplementedException(); } }
        public static string InstallPath { get { throw new NotImplementedException(); } }
        public static string ReportsDir { get { throw new NotImplementedException(); } }
        public static string LicenseDir { get { throw new NotImplementedException(); } }
        public static string CreateEventPath(DateTime localDate, string name) { throw new NotImplementedException(); }
        public static string GetEventDataPath(string eventPath) { throw new NotImplementedException(); }
    }

    public class TrackLibrarian
    {
        public void SaveEvent(TrackDataList tdList) { throw new NotImplementedException(); }
    }
}
