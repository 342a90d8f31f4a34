/*
 * Logs in with the user and password from the command line, then works through every race id the
 * service lists. For each race it prints the metadata, loads the race and prints each boat's
 * number of track fixes. It then renders every report offered for that race, saves the race to the
 * library and publishes it. Asynchronous calls are awaited by blocking on Result. The exit codes
 * are 2 for a usage error, 1 for a failed login and 0 otherwise.
 */
using System;
using SelnoRa.Reports;

namespace SelnoRa.Example
{
    /// <summary>
    /// The host's part: logs in to the race web service, loads each listed race, makes the reports
    /// it offers, saves it to the library and publishes it.
    /// Usage: SelnoRaExample USER PASSWORD
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments after the second one are ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SelnoRaExample USER PASSWORD");
                return 2;
            }

            var api = new ReportAPI(args[0], args[1], TimeSpan.FromSeconds(10));
            if (!api.Connect(30).Result)
            {
                Console.WriteLine("Login failed");
                return 1;
            }

            foreach (int id in api.ListAllRaceIds())
            {
                RaceData meta = api.GetRaceMetaData(id);
                Console.WriteLine("Race {0}: {1} ({2}) {3:u} - {4:u}", id, meta.name, meta.state, meta.startutc, meta.endutc);

                RaceAPI race = api.LoadRace(id).Result;
                // A race that fails to load is only reported. It is not reported on, saved or
                // published, and the loop goes on with the next id.
                if (race == null)
                {
                    Console.WriteLine("  not loaded");
                    continue;
                }
                Console.WriteLine("  Event type: {0}", race.EventType);
                foreach (var boat in race.TrackPoints)
                    Console.WriteLine("  {0}: {1} fixes", boat.Key, boat.Value.Count);

                // Navigation rallies take the report list for the rally event type. Every other
                // race type takes the race report list.
                string[] reports = race.EventType == RaceAPI.RaceType.NavigationRally
                    ? ReportFactory.ListReports(SelnoRa.Model.EventData.EventType.Rally)
                    : RaceAPI.ListRaceReports();
                Console.WriteLine("  Reports offered: {0}", reports.Length);
                foreach (string name in reports)
                    Console.WriteLine("  {0}: {1}", name, race.CreateHtmlReport(name));

                race.SaveToLibrary();
                Console.WriteLine("  Saved to the library");
                Console.WriteLine("  Published as race {0}", race.Publish(false, true).Result);
            }
            return 0;
        }
    }
}
