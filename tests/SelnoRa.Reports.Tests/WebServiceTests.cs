/*
 * Runs ReportAPI and RaceAPI over HTTP against a SelnoRaServer.Server started in the same process.
 * Each test gets its own temporary copy of the data folder and a free loopback port, and the port
 * is written to SELNORA_SERVICE_URL before the server starts; Dispose stops the server and deletes
 * the copy. Tests write extra race files into the copy to control what Connect lists, then check
 * the metadata, the track points and the XML the server stores after a publish. One test reads
 * private RaceAPI fields by reflection so it can run a live update by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    /// <summary>
    /// ReportAPI and RaceAPI against the stand-in race web service, started for each test on a free
    /// loopback port with a copy of its shipped data (race 1: a race ended an hour before the
    /// server started, race 2: a rally; user demo/demo).
    /// </summary>
    public class WebServiceTests : IDisposable
    {
        /// <summary>
        /// Used both as the ReportAPI request timeout and as the limit for waiting on a live
        /// update.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own uniquely named
        /// folder and the shipped data is never changed.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "selnora-server-" + Guid.NewGuid().ToString("N"));
        private readonly SelnoRaServer.Server _server;

        public WebServiceTests()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*.xml", SearchOption.AllDirectories))
            {
                // The relative path keeps the subfolders, so a shipped races/1.xml lands at the
                // path RaceFile(1) returns.
                string target = Path.Combine(_data, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped again so
            // the server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Environment variables are process-wide, so the address is set before the server
            // starts and before any ReportAPI in the test is created.
            Environment.SetEnvironmentVariable("SELNORA_SERVICE_URL", "http://127.0.0.1:" + port + "/");
            _server = SelnoRaServer.Server.Start(_data);
        }

        public void Dispose()
        {
            _server.Dispose();
            // The recursive delete also removes the race files the tests wrote themselves.
            Directory.Delete(_data, true);
        }

        private string RaceFile(int id) => Path.Combine(_data, "races", id + ".xml");

        /// <summary>Stores race id of user demo starting at start, one boat "A" with a fix at each time.</summary>
        private void WriteRace(int id, string name, DateTime start, params DateTime[] fixes)
        {
            // The "o" round-trip format writes each time with its full precision and kind. With no
            // fixes, Boat "A" is written as an empty element.
            File.WriteAllText(RaceFile(id), string.Format("<Race owner=\"demo\"><Event type=\"Race\" name=\"{0}\" start=\"{1:o}\" span=\"01:00:00\"/><Boat name=\"A\">{2}</Boat></Race>",
                name, start, string.Concat(fixes.Select(t => string.Format("<Fix utc=\"{0:o}\" lat=\"50.8\" lon=\"-1.3\"/>", t)))));
        }

        /// <summary>
        /// The assert makes a failed login fail the test here rather than in a later call.
        /// </summary>
        private static async Task<ReportAPI> Connect(int maxDaysOld = 7)
        {
            var api = new ReportAPI("demo", "demo", Timeout);
            Assert.True(await api.Connect(maxDaysOld));
            return api;
        }

        private static T Field<T>(RaceAPI race, string name)
        {
            // If the field is renamed, GetField returns null and the test fails with a
            // NullReferenceException.
            return (T)typeof(RaceAPI).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(race);
        }

        [Fact]
        public async Task Connect_ListsTheRacesWithinTheDaysAsked()
        {
            // Race 3 started ten days ago, so the default 7-day window leaves it out, but the
            // 14-day connect below includes it. Race 5 lies in the future and is listed.
            WriteRace(3, "Old", DateTime.UtcNow.AddDays(-10));
            WriteRace(5, "Next", DateTime.UtcNow.AddDays(2));

            ReportAPI api = await Connect();

            Assert.Equal(new[] { 1, 2, 5 }, api.ListAllRaceIds());
            RaceData meta = api.GetRaceMetaData(1);
            Assert.Equal(("Tuesday Series", RaceState.Ended, TimeSpan.FromMinutes(90)), (meta.name, meta.state, meta.endutc - meta.startutc));
            Assert.Equal(RaceState.NotStarted, api.GetRaceMetaData(5).state);
            // The result is keyed by race id. Race 5 starts two days later, so it is not on this
            // date.
            var onDate = api.ListRacesOnDate(meta.startutc.ToLocalTime());
            Assert.Equal("Tuesday Series", onDate[1]);
            Assert.False(onDate.ContainsKey(5));
            // An unknown id gives an empty RaceData (raceid 0, name null) rather than an
            // exception.
            Assert.Equal((0, null), (api.GetRaceMetaData(99).raceid, api.GetRaceMetaData(99).name));
            Assert.Equal(new[] { 1, 2, 3, 5 }, (await Connect(14)).ListAllRaceIds());
        }

        [Fact]
        public async Task Connect_WrongPassword_ReturnsFalse()
        {
            Assert.False(await new ReportAPI("demo", "wrong", Timeout).Connect());
        }

        [Fact]
        public async Task Connect_WithoutCredentialsOrTwice_Throws()
        {
            // A ReportAPI built without arguments has no credentials to log in with.
            await Assert.ThrowsAsync<Exception>(() => new ReportAPI().Connect());
            ReportAPI api = await Connect();
            await Assert.ThrowsAsync<Exception>(() => api.Connect());
        }

        [Fact]
        public async Task LoadRace_GivesTheRaceWithItsFixes()
        {
            ReportAPI api = await Connect();

            RaceAPI race = await api.LoadRace(1);

            var points = race.TrackPoints;
            Assert.Equal(new[] { "Arrow", "Blizzard", "Comet" }, points.Keys.OrderBy(k => k));
            // Arrow has 44 fixes, so index 43 below is its last fix.
            Assert.Equal(new[] { 44, 48, 49 }, new[] { "Arrow", "Blizzard", "Comet" }.Select(k => points[k].Count));
            RaceAPI.TrackPoint first = points["Arrow"][0], last = points["Arrow"][43];
            // The data's times are shifted with the event: the first fix is 90 s before the start.
            Assert.Equal((50.798203, -1.299858, api.GetRaceMetaData(1).startutc.AddSeconds(-90)), (first.Lat, first.Lon, first.Utc));
            // The last Arrow fix comes 35 min 53 s after the first.
            Assert.Equal((50.800629, -1.298010, new TimeSpan(0, 35, 53)), (last.Lat, last.Lon, last.Utc - first.Utc));
            Assert.Equal(RaceAPI.RaceType.NavigationRally, (await api.LoadRace(2)).EventType);
            Assert.Null(await api.LoadRace(99));
        }

        [Fact]
        public async Task Publish_ReturnsTheNewIdThatIsThenListed()
        {
            RaceAPI race = (await Connect()).CreateRace(DateTime.Now.AddHours(2), TimeSpan.FromHours(1), "Evening Race", 50.8, -1.3);

            // The copied data already holds races 1 and 2, so the server assigns 3 to the new
            // race.
            Assert.Equal(3, await race.Publish(false, true));

            RaceData meta = (await Connect()).GetRaceMetaData(3);
            Assert.Equal(("Evening Race", RaceState.NotStarted), (meta.name, meta.state));
        }

        [Fact]
        public async Task Publish_WithoutLoginOrService_GivesNoId()
        {
            RaceAPI race = new ReportAPI("demo", "demo", Timeout).CreateRace(DateTime.Now, TimeSpan.FromHours(1), "Local", 50.8, -1.3);
            // With the client id cleared, Publish returns 0 and sends nothing.
            WebClientId.Instance().ClientId = 0;
            Assert.Equal(0, await race.Publish(false, true));

            await Connect();
            // Once the server has stopped, the request fails and Publish returns -1.
            _server.Dispose();
            Assert.Equal(-1, await race.Publish(false, true));

            // An OK reply without a number in its parentheses gives no id either.
            using (var listener = new HttpListener())
            {
                // The server's address is free again, so this listener takes it, answers the
                // single publish request and then closes.
                listener.Prefixes.Add(WebServer.BaseUri.ToString());
                listener.Start();
                Task<int> publish = race.Publish(false, true);
                HttpListenerContext context = await listener.GetContextAsync();
                using (var writer = new StreamWriter(context.Response.OutputStream))
                    writer.Write("Race saved (none)");
                Assert.Equal(-1, await publish);
            }
        }

        [Fact]
        public async Task RePublishAndPostpone_UpdateAListedRaceKeepingLockAndPrivacy()
        {
            ReportAPI api = await Connect();
            RaceData meta = api.GetRaceMetaData(1);
            RaceAPI race = await api.LoadRace(1);
            var stored = new XmlDocument();

            // The upload carries no tracks; the stored file is checked next.
            Assert.True(await race.RePublish(meta, true, RaceAPI.PublishVisibility.Private));
            stored.Load(RaceFile(1));
            Assert.Equal(3, stored.GetElementsByTagName("Boat").Count);  // an upload without tracks keeps them
            Assert.True(await race.Postpone(meta, "Fog"));

            stored.Load(RaceFile(1));
            XmlElement r = stored.DocumentElement;
            Assert.Equal(("true", "true", "Postponed", "Fog"), (r.GetAttribute("locked"), r.GetAttribute("private"), r.GetAttribute("publish"), r.GetAttribute("message")));
            // A RaceData with default values is refused by both calls.
            Assert.False(await race.RePublish(new RaceData(), true, true));
            Assert.False(await race.Postpone(new RaceData(), "Fog"));
        }

        [Fact]
        public async Task RePublish_LeavesTheRallyItsBoats()
        {
            ReportAPI api = await Connect();
            RaceAPI rally = await api.LoadRace(2);

            Assert.True(await rally.RePublish(api.GetRaceMetaData(2), false, false));

            // Both rally boats should still appear as rows in the first results table.
            Assert.Equal(2, rally.CreateXmlReport("Rally Results").SelectNodes("//Table[1]/Rows/Row").Count);
        }

        [Fact]
        public async Task RaceNotStarted_LoadsPreStartAndUpdatesLive()
        {
            DateTime start = DateTime.UtcNow.AddDays(1);
            // The race starts tomorrow and has one fix, five minutes before its start, so it loads
            // in PreStart with the live timer running.
            WriteRace(3, "Tomorrow", start, start.AddMinutes(-5));
            RaceAPI race = await (await Connect()).LoadRace(3);
            var tdList = Field<TrackDataList>(race, "_tdList");
            var timer = Field<System.Timers.Timer>(race, "_timer");
            Assert.Equal((TrackDataList.LiveStatus.PreStart, true), (tdList.Status, timer.Enabled));
            // The timer is stopped so that only the manual request below updates the list.
            timer.Stop();

            // The rewritten file adds a second fix, which the live update should fetch.
            WriteRace(3, "Tomorrow", start, start.AddMinutes(-5), start.AddMinutes(-4));
            var done = new ManualResetEventSlim();
            // WebCloudService is a shared instance, so the handler checks that the context is this
            // list before it signals.
            WebCloudService.RequestCompleteHandler handler = (wcc, context) => { if (context == tdList) done.Set(); };
            WebCloudService.Instance().RequestCompleteEvent += handler;
            tdList.RequestLiveUpdate();
            Assert.True(done.Wait(Timeout));
            // The handler is removed so it does not stay attached to the shared service after this
            // test.
            WebCloudService.Instance().RequestCompleteEvent -= handler;

            Assert.Equal(2, race.TrackPoints["A"].Count);
        }
    }
}
