/*
 * Builds races through ReportAPI.CreateRace, changes their settings, course and marks through
 * RaceAPI, and checks what reads back. It also checks what SaveToLibrary writes and
 * LoadRaceFromLibrary reads, and what reports print. Every race starts at LocalStart, lasts 90
 * minutes and sits at Ref, which is also where any mark not yet laid reports itself. Two tests
 * change shared state: a LandMarks.xml file in the library root, and the report unit settings.
 * Each puts that state back in a finally block, so later tests see the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    /// <summary>An event's settings, marks and courses through RaceAPI, and its event file in the library.</summary>
    public class EventTests
    {
        /// <summary>
        /// A local time, so the tests can check that the race keeps its times in UTC.
        /// </summary>
        private static readonly DateTime LocalStart = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Local);
        /// <summary>
        /// The race's reference position; the tests expect every unlaid mark, and every mark the
        /// course names but nothing locates, to report exactly this pair.
        /// </summary>
        private static readonly Tuple<double, double> Ref = Tuple.Create(50.8, -1.3);

        private static RaceAPI Create(string name = "Event Test")
        {
            // Each race is a fresh one at Ref with a 90 minute span, so start and end differ by
            // exactly 90 minutes in the assertions below.
            return new ReportAPI().CreateRace(LocalStart, TimeSpan.FromMinutes(90), name, 50.8, -1.3);
        }

        private static void AssertAt(double lat, double lon, Tuple<double, double> location)
        {
            // Nine decimal places, because gate midpoints come from double arithmetic and need not
            // equal the typed literal bit for bit.
            Assert.Equal(lat, location.Item1, 9);
            Assert.Equal(lon, location.Item2, 9);
        }

        [Fact]
        public void CreateRaceGivesANewUnpublishedRaceInUtc()
        {
            RaceAPI race = Create("Meta");
            Assert.Equal("Meta", race.LoadedRaceMetaData.name);
            // Both times are compared in UTC: a local 10:00 start is converted, and the end is
            // that UTC start plus the 90 minute span.
            Assert.Equal(LocalStart.ToUniversalTime(), race.LoadedRaceMetaData.startutc);
            Assert.Equal(LocalStart.ToUniversalTime().AddMinutes(90), race.LoadedRaceMetaData.endutc);
            Assert.Equal(RaceState.NotPublished, race.LoadedRaceMetaData.state);
            Assert.Equal(RaceAPI.RaceType.YachtRace, race.EventType);
            Assert.Equal("", race.Course);
            // Before anything is laid, even the start line of a new yacht race sits at Ref, and no
            // finish time on station is set.
            Assert.Equal(Ref, race.GetMarkLocation("StartBoat-StartPin"));
            Assert.False(race.IsSetFinishTimeOnStation);
        }

        [Fact]
        public void SettingsReadBackWhatWasSet()
        {
            RaceAPI race = Create();
            // Every event type round-trips through the setter, so the property keeps the value
            // rather than deriving it.
            foreach (var type in new[] { RaceAPI.RaceType.GeneralRace, RaceAPI.RaceType.NavigationRally, RaceAPI.RaceType.Training, RaceAPI.RaceType.YachtRace })
            {
                race.EventType = type;
                Assert.Equal(type, race.EventType);
            }
            race.OpenStart = true;
            // OpenStart and StartAnalysisMode are two views of one setting: an open start reads as
            // "Free".
            Assert.Equal("Free", race.StartAnalysisMode);
            DateTime onStation = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
            race.FinishTimeOnStation = onStation;
            Assert.True(race.IsSetFinishTimeOnStation);
            // The set UTC time reads back unchanged, and IsSetFinishTimeOnStation turns true once
            // it is set.
            Assert.Equal(onStation, race.FinishTimeOnStation);
            race.Info = new RaceAPI.RaceInfo("J24", 18);
            Assert.Equal("J24", race.Info.YachtClass);
            Assert.Equal(18, race.Info.AvgWindSpeedKmh);
        }

        [Theory]
        [InlineData("free", "Free")]
        [InlineData("FrEe", "Free")]
        [InlineData("fixed", "InSequence")]
        public void StartAnalysisModeIsFreeOnlyForFree(string value, string expected)
        {
            RaceAPI race = Create();
            // OpenStart is first set to the opposite of the expected result, so the test only
            // passes if setting StartAnalysisMode changes it.
            race.OpenStart = expected != "Free";
            // "free" is matched without regard to case; any other text, such as "fixed", gives
            // "InSequence" and a closed start.
            race.StartAnalysisMode = value;
            Assert.Equal(expected, race.StartAnalysisMode);
            Assert.Equal(expected == "Free", race.OpenStart);
        }

        [Fact]
        public void CourseMakesUnlaidMarksAndGatesThatAreLaidByName()
        {
            RaceAPI race = Create();
            // The double space is dropped: names are split on white space and joined with single
            // spaces.
            race.Course = "A  1S-1P B";
            Assert.Equal("A 1S-1P B", race.Course);
            // The course creates its marks unlaid, so both a plain mark and one end of the gate
            // "1S-1P" report Ref.
            Assert.Equal(Ref, race.GetMarkLocation("B"));
            Assert.Equal(Ref, race.GetMarkLocation("1P"));

            race.LayMarkAtLocation("A", 50.81, -1.31);
            AssertAt(50.81, -1.31, race.GetMarkLocation("A"));
            race.LayMarkAtLocation("1S", 50.82, -1.32);
            // A gate end can be named with a trailing or leading dash, as "1S-" or "-1P", and
            // resolves to the same mark as its bare name.
            AssertAt(50.82, -1.32, race.GetMarkLocation("1S-"));
            race.LayMarkAtLocation("-1P", 50.84, -1.30);
            AssertAt(50.84, -1.30, race.GetMarkLocation("1P"));
            // a gate lies in the middle of its ends
            AssertAt(50.83, -1.31, race.GetMarkLocation("1S-1P"));

            // Z is not in the course: laying it is ignored, it has no location, and the course
            // text is unchanged.
            race.LayMarkAtLocation("Z", 51, -1);
            Assert.Null(race.GetMarkLocation("Z"));
            Assert.Equal("A 1S-1P B", race.Course);
        }

        [Fact]
        public void TrainingNamesTheLineEndsAndTheFinishCanLieAtTheStart()
        {
            RaceAPI race = Create();
            // In a training the start line's ends are named StartBoat and StartPin, and the line's
            // location is their midpoint, 50.80/-1.31.
            race.EventType = RaceAPI.RaceType.Training;
            race.LayMarkAtLocation("StartBoat", 50.80, -1.30);
            race.LayMarkAtLocation("StartPin", 50.80, -1.32);
            AssertAt(50.80, -1.31, race.GetMarkLocation("StartBoat-StartPin"));
            Assert.Equal(Ref, race.GetMarkLocation("FinishPin"));

            // With FinishAtStart the finish pin takes the start pin's position, 50.80/-1.32;
            // turning it off puts FinishPin back at Ref.
            race.FinishAtStart = true;
            Assert.True(race.FinishAtStart);
            AssertAt(50.80, -1.32, race.GetMarkLocation("FinishPin"));
            race.FinishAtStart = false;
            Assert.Equal(Ref, race.GetMarkLocation("FinishPin"));
        }

        [Fact]
        public void CourseTakesAMarkTheEventLacksFromTheLandMarks()
        {
            // The landmark file lives in the library root that every race shares, so it is deleted
            // in the finally block even when an assertion fails.
            string path = TrackLibrary.RootDir + "LandMarks.xml";
            File.WriteAllText(path, "<LandMarks><Mark name=\"Buoy7\" lat=\"50.9\" lon=\"-1.2\" type=\"Rounding\" laid=\"true\"/></LandMarks>");
            try
            {
                RaceAPI race = Create();
                // Buoy7 is not a mark of the event, so it is taken from the landmarks with its
                // position; Q is in neither and is made unlaid at Ref.
                race.Course = "Buoy7 Q";
                Assert.Equal(Tuple.Create(50.9, -1.2), race.GetMarkLocation("Buoy7"));
                Assert.Equal(Ref, race.GetMarkLocation("Q"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SaveToLibraryWritesTheFileLoadRaceFromLibraryReads()
        {
            // The race is saved under its name and found again by the date of its local start and
            // that name.
            RaceAPI race = Create("Library Test");
            race.EventType = RaceAPI.RaceType.NavigationRally;
            race.Course = "A 1S-1P B";
            race.LayMarkAtLocation("A", 50.81, -1.31);
            race.LayMarkAtLocation("1S", 50.83, -1.33);
            race.LayMarkAtLocation("1P", 50.85, -1.31);
            race.Info = new RaceAPI.RaceInfo("J24", 18);
            race.OpenStart = true;
            race.SaveToLibrary();

            RaceAPI loaded = new ReportAPI().LoadRaceFromLibrary(LocalStart.Date, "Library Test");
            Assert.Equal(RaceAPI.RaceType.NavigationRally, loaded.EventType);
            Assert.Equal(race.LoadedRaceMetaData.startutc, loaded.LoadedRaceMetaData.startutc);
            Assert.Equal(race.LoadedRaceMetaData.endutc, loaded.LoadedRaceMetaData.endutc);
            Assert.Equal("A 1S-1P B", loaded.Course);
            Assert.Equal("Free", loaded.StartAnalysisMode);
            // Worked: gate ends 50.83/-1.33 and 50.85/-1.31 give a midpoint of 50.84/-1.32 after
            // the save and load.
            AssertAt(50.84, -1.32, loaded.GetMarkLocation("1S-1P"));
            Assert.Equal(Ref, loaded.GetMarkLocation("B"));
            Assert.Equal(18, loaded.Info.AvgWindSpeedKmh);
            // the report's course centre is the middle of the laid marks: A and the gate, not B
            XmlElement report = loaded.CreateXmlReport("Rally Course").DocumentElement;
            // Worked: A at 50.81/-1.31 and the gate at 50.84/-1.32 give (50.81+50.84)/2 = 50.825
            // and (-1.31-1.32)/2 = -1.315.
            Assert.Equal(TtMath.FormatLatitude(50.825), report.GetAttribute("courseLat"));
            Assert.Equal(TtMath.FormatLongitude(-1.315), report.GetAttribute("courseLon"));
            Assert.Equal("Library Test", report.GetAttribute("raceName"));

            // A name with no event file gives null rather than an exception.
            Assert.Null(new ReportAPI().LoadRaceFromLibrary(LocalStart.Date, "No Such Race"));
        }

        [Fact]
        public void UnitsChangeWhatReportsPrint()
        {
            RaceAPI race = Create();
            race.EventType = RaceAPI.RaceType.NavigationRally;
            race.Info = new RaceAPI.RaceInfo("J24", 18);
            ReportAPI api = new ReportAPI();
            try
            {
                Assert.Equal("18 km/h", race.CreateXmlReport("Rally Course").DocumentElement.GetAttribute("windSpeed"));
                // Metric: a 1000 m leg sailed at 4 m/s prints as 1000 and 14.40, that is 4 * 3.6
                // km/h.
                Assert.Equal("1000|14.40", LegOneOfAlpha());
                // The units are set through a ReportAPI instance other than the one that made the
                // race, and still change its reports, so they are not kept per instance.
                api.SpeedUnits = Settings.SpeedUnits.Knots;
                api.LengthUnits = Settings.LengthUnits.Feet;
                // 18 km/h = 9.7 knots; 1000 m = 3281 ft; 4 m/s = 7.78 knots
                Assert.Equal("10 knots", race.CreateXmlReport("Rally Course").DocumentElement.GetAttribute("windSpeed"));
                Assert.Equal("3281|7.78", LegOneOfAlpha());
            }
            finally
            {
                // Restored in finally so the other tests keep metric output whatever happens here.
                api.SpeedUnits = Settings.SpeedUnits.Metric;
                api.LengthUnits = Settings.LengthUnits.Metric;
            }
        }

        /// <summary>Distance and speed of Alpha's first leg in the Legs Summary of TestRace.</summary>
        private static string LegOneOfAlpha()
        {
            // Builds the Legs Summary report of TestRace and reads its row from the formatter's
            // XML: cell 1 is the leg distance and cell 7 the speed.
            var report = new ReportLegsTable(TestRace.Load(), new DesktopReportFormatter("Legs Summary"));
            XmlNode row = ((DesktopReportFormatter)report.Formatter).Document.SelectSingleNode("//Table/Rows/Row[Cell='Alpha']");
            return row.SelectNodes("Cell")[1].InnerText + "|" + row.SelectNodes("Cell")[7].InnerText;
        }

        [Fact]
        public void MarkRoundingsCountEachLapOfATraining()
        {
            // Keys each row by its first cell, the boat name, and joins cells 2, 3 and 4; Delta's
            // empty finish time leaves a leading space.
            var report = new ReportMarkRoundings(TestRace.Load(training: true), new DesktopReportFormatter("Mark Roundings"));
            var counts = ((DesktopReportFormatter)report.Formatter).Document.SelectNodes("//Table/Rows/Row").Cast<XmlNode>()
                .Select(r => r.SelectNodes("Cell")).ToDictionary(c => c[0].InnerText, c => c[2].InnerText + " " + c[3].InnerText + " " + c[4].InnerText);
            // Alpha and Bravo sail A B twice, then finish; Charlie once; Delta's rounding of A, on its
            // last leg, is not counted and it has no finish time
            Assert.Equal("12:30 2 2", counts["Alpha"]);
            Assert.Equal("10:00 2 2", counts["Bravo"]);
            Assert.Equal("13:20 1 1", counts["Charlie"]);
            Assert.Equal(" 0 0", counts["Delta"]);
        }
    }
}
