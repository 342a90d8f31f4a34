using System;
using System.IO;
using SelnoRa.Model;

namespace SelnoRa.Framework
{
    /// <summary>
    /// The folders of the track library. Each path ends with a separator and the folder exists.
    /// </summary>
    public static class TrackLibrary
    {
        /// <summary>The library's root folder, from the SELNORA_LIBRARY environment variable.</summary>
        public static string RootDir
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SELNORA_LIBRARY");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SelnoRa");
                }
                return Folder(root);
            }
        }

        /// <summary>The folder the library runs from (ReportWriter.xsl is there).</summary>
        public static string InstallPath
        {
            get { return Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar; }
        }

        public static string ReportsDir { get { return Folder(RootDir + "Reports"); } }
        public static string LicenseDir { get { return Folder(RootDir + "License"); } }

        /// <summary>The event's folder: Events/yyyy-MM-dd/name/.</summary>
        public static string CreateEventPath(DateTime localDate, string name)
        {
            return Folder(Path.Combine(RootDir + "Events", localDate.ToString("yyyy-MM-dd"), name));
        }

        public static string GetEventDataPath(string eventPath) { return eventPath + "Event.xml"; }

        private static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar;
        }
    }

    public class TrackLibrarian
    {
        /// <summary>Writes the list's event file where ReportAPI.LoadRaceFromLibrary reads it.</summary>
        public void SaveEvent(TrackDataList tdList)
        {
            EventData eventData = tdList.EventData;
            eventData.Save(TrackLibrary.GetEventDataPath(
                TrackLibrary.CreateEventPath(eventData.StartLocalTime.Date, eventData.NameContext)));
        }
    }
}
