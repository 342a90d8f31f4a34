/*
 * Tests for the rally reports. Load wraps the event XML and a fix track per GPS unit into one race
 * document and loads it through TestRace.Load. Report then builds a named report with RaceAPI, and
 * Table flattens its tables into cell texts for comparison. Some tests change the loaded EventData
 * or the static Settings.Rally.ShowTimeMs between builds, so later reports in the same test see
 * those changes. ShowTimeMs is set back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    /// <summary>
    /// A rally near lat 0, lon 0 (0.01 deg = 1111.949 m = 0.600 nm): start line middle (0, 0),
    /// A (0, 0.01) with a rule, gate 1S-1P across (0.004, 0.013) off the line A-T (A to it 0.005
    /// deg), TPBearing T (0.01, 0.01), gate 2S-2P across (0.01, 0.005), finish line middle
    /// (0.01, 0). Course "A 1S-1P T 2S-2P": A 1111.9 m, 1S-1P 1667.9, T 2223.9, 2S-2P 2779.9,
    /// finish 3335.8.
    /// Alpha 6 kn (3.0867 m/s) from 10:00, Bravo 5 kn from 10:05, Charlie 4 kn from 10:00.
    /// Expected seconds after 10:00 at A / 1S / 2S / finish:
    ///   Alpha 360.243 / 540.364 / 900.607 / 1080.728
    ///   Bravo 732.291 / 948.437 / 1380.728 / 1596.874
    ///   Charlie 540.364 / 810.546 / 1350.910 / 1621.092
    /// Gate passes: Alpha 560 (+19.636), 920 (+19.393); Bravo's fix 55.6 m short at 900 is not a
    /// pass, 33.4 m short at 930 is (-18.437), 1390 (+9.272) (its fix at 1S before its start
    /// does not count); Charlie 780 (-30.546), 2S missed. Delta has no schedule entry: no speed.
    /// Off the course line: Alpha 22.24 m before 1S, 44.48 m before 2S; the others none.
    /// </summary>
    public class RallyTests
    {
        /// <summary>
        /// Every fix time and expected clock time is an offset from this instant, which equals the
        /// event's start attribute.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Only the three Boat entries under Rally form the schedule. Judged scores are summed per
        /// boat into the Penalties column: Alpha 10 + 5 = 15, Bravo 20, Charlie none.
        /// </summary>
        private const string EventXml = @"
<Event type='Rally' start='2026-12-14T10:00:00Z' span='01:00:00' refLat='0' refLon='0' name='Test Rally' raceName='Test Rally' declination='10'>
  <Mark name='A' lat='0' lon='0.01' type='Rounding' laid='true'><Rule desc='Leave to port'/></Mark>
  <Mark name='T' lat='0.01' lon='0.01' type='TPBearing' laid='true'/>
  <Gate name='1S-1P' laid='true'><Mark name='1S' lat='0.0037' lon='0.0134'/><Mark name='1P' lat='0.0043' lon='0.0126'/></Gate>
  <Gate name='2S-2P' laid='true'><Mark name='2S' lat='0.0095' lon='0.005'/><Mark name='2P' lat='0.0105' lon='0.005'/></Gate>
  <Start><Gate name='StartBoat-StartPin'><Mark name='StartBoat' lat='-0.0005' lon='0'/><Mark name='StartPin' lat='0.0005' lon='0'/></Gate></Start>
  <Finish><Gate name='FinishBoat-FinishPin'><Mark name='FinishBoat' lat='0.0095' lon='0'/><Mark name='FinishPin' lat='0.0105' lon='0'/></Gate></Finish>
  <Course fleet='' marks='A 1S-1P T 2S-2P'/>
  <Rally xtd='false' fractional='false' gpsNameIsBoatName='false' customCol1='Sail No' customCol2=''>
    <Boat gps='GPS1' boat='Alpha' skipper='Ann' knots='6' length='9.5' offset='0' custom1='101'>
      <Judged score='10' reason='Late check-in'/><Judged score='5' reason='No lights'/></Boat>
    <Boat gps='GPS2' boat='Bravo' skipper='Bob' knots='5' length='11' offset='300' custom1='102' penalty='20'>
      <Judged score='20' reason='Missed call'/></Boat>
    <Boat gps='GPS3' boat='Charlie' skipper='Cy' knots='4' length='8' offset='0' custom1='103' penalty='0'/>
  </Rally>
</Event>";

        // Tracks (seconds after 10:00, lat, lon), not in score order.
        private static readonly (string Gps, string Moniker, string Fixes)[] Tracks =
        {
            ("GPS3", "Charlie", "0 0 0;540 0 0.01;780 0.004 0.013;1200 0.01 0"),
            ("GPS1", "Alpha", "0 0 0;360 0 0.01;450 0.00188 0.01166;560 0.004 0.013;720 0.01 0.01;800 0.0104 0.0075;920 0.01 0.005;1090 0.01 0"),
            ("GPS9", "Delta", "0 0 0"),
            ("GPS2", "Bravo", "120 0.004 0.013;300 0 0;732 0 0.01;900 0.0036 0.0127;930 0.00376 0.01282;1160 0.01 0.01;1390 0.01 0.005;1600 0.01 0")
        };

        /// <summary>
        /// Builds the race document in the TestRace form and loads it. A fix "560 0.004 0.013"
        /// becomes utc 10:09:20Z, lat 0.004, lon 0.013. Tracks are appended in array order, so the
        /// results report must do its own sorting.
        /// </summary>
        private static TrackDataList Load()
        {
            // The event element must be the race's first child, ahead of the boats, as in
            // TestRace.Xml.
            var sb = new StringBuilder("<Race id='7' state='0'>" + EventXml);
            foreach (var t in Tracks)
            {
                sb.Append($"<Boat name='{t.Gps}' moniker='{t.Moniker}'>");
                // Each fix needs exactly three space-separated fields. A shorter fix throws on
                // indexing, and a non-integer offset throws in int.Parse.
                foreach (string[] f in t.Fixes.Split(';').Select(f => f.Split(' ')))
                    sb.Append($"<Fix utc='{Start.AddSeconds(int.Parse(f[0])):yyyy-MM-ddTHH:mm:ssZ}' lat='{f[1]}' lon='{f[2]}'/>");
                sb.Append("</Boat>");
            }
            return TestRace.Load(sb.Append("</Race>").ToString());
        }

        /// <summary>
        /// A fresh RaceData and a five-second span are passed on every build, so only the list's
        /// EventData carries changes between reports.
        /// </summary>
        private static XmlDocument Report(TrackDataList list, string name)
        {
            return new RaceAPI(list, new RaceData(), TimeSpan.FromSeconds(5)).CreateXmlReport(name);
        }

        /// <summary>The table's headings then its rows, as cell texts.</summary>
        private static string[][] Table(XmlDocument doc, int index = 0)
        {
            // XmlNodeList's indexer returns null for an index past the last table, and the next
            // line then throws.
            XmlNode table = doc.SelectNodes("/Report/Tables/Table")[index];
            // The union selects nodes in document order, so the headings come out as row 0 only
            // when Headings precedes Rows in the report.
            return table.SelectNodes("Headings|Rows/Row").Cast<XmlNode>()
                .Select(r => r.ChildNodes.Cast<XmlNode>().Select(c => c.InnerText).ToArray()).ToArray();
        }

        /// <summary>Local clock time of seconds after the event start.</summary>
        private static string At(double seconds, string format)
        {
            // The expected strings use the same local conversion and format as the report, so the
            // test passes in any time zone. Formatting with HH:mm:ss drops the fraction:
            // At(360.243, "HH:mm:ss") gives 10:06:00 local.
            return Start.AddSeconds(seconds).ToLocalTime().ToString(format);
        }

        [Fact]
        public void CourseReportsGiveLegAndCumulativeDistancesAndBearings()
        {
            TrackDataList list = Load();
            string[][] t = Table(Report(list, "Rally Course"));
            Assert.Equal(new[] { "Course", "Rules", "Leg Distance (" + Settings.Rally.LengthUnitsName + ")", "Leg Bearing (True)",
                "Leg Bearing (Mag)", "Cum. Distance (" + Settings.Rally.LengthUnitsName + ")", "Latitude", "Longitude" }, t[0]);
            // Headings plus six course rows: start, A, gate 1, T, gate 2, finish.
            Assert.Equal(7, t.Length);
            Assert.Equal(new[] { "Start", "", "0", "", "", "0" }, t[1].Take(6));
            // Magnetic = true - declination 10.
            Assert.Equal(new[] { "Turn A", "Leave to port", "0.600", "90.0", "80.0", "0.600" }, t[2].Take(6));
            // A gate: the last turning mark's distance plus on to the gate.
            Assert.Equal(new[] { "Gate 1S-1P", "", "0.300", "", "", "0.901", "", "" }, t[3]);
            // A to T is 0.01 degrees, 0.600 nm. The cumulative 1.201 is 2223.9 m / 1852 rounded,
            // not 0.600 + 0.600.
            Assert.Equal(new[] { "Turn T", "", "0.600", "0.0", "350.0", "1.201" }, t[4].Take(6));
            Assert.Equal(new[] { "Gate 2S-2P", "", "0.300", "", "", "1.501", "", "" }, t[5]);
            Assert.Equal(new[] { "Finish", "", "0.600", "270.0", "260.0", "1.801" }, t[6].Take(6));
            // The finish row carries the finish line's middle latitude in the report's own format.
            Assert.Equal(TtMath.FormatLatitudeForReport(0.01), t[6][6]);

            // With the declination at zero, the expected magnetic column below reads N/A rather
            // than a copy of the true bearing.
            list.EventData.MagneticDeclination = 0;
            t = Table(Report(list, "Rally Course No Gates"));
            // The gates drop out, but the cumulative distance at T is still 1.201 because it runs
            // A to T directly.
            Assert.Equal(new[] { "Start", "Turn A", "Turn T", "Finish" }, t.Skip(1).Select(r => r[0]));
            Assert.Equal(new[] { "0.600", "0.0", "N/A", "1.201" }, t[3].Skip(2).Take(4));
            Assert.Equal(new[] { "0.600", "270.0", "N/A", "1.801" }, t[4].Skip(2).Take(4));
        }

        [Fact]
        public void ResultsReportsScoreGatesAndOrderByTotal()
        {
            TrackDataList list = Load();
            string[][] t = Table(Report(list, "Rally Results"));
            // Each gate gets eta, actual and score columns named after its first mark. Rounding
            // marks A and T get none.
            Assert.Equal(new[] { "Boat", "Speed", "Total Score", "Penalties", "Raw Score", "1S: eta", "1S: actual", "1S: score",
                "2S: eta", "2S: actual", "2S: score" }, t[0]);
            const string f = "HH:mm:ss";
            // A point a second, rounded; a missed gate 300; total = gates + judged.
            Assert.Equal(new[] { "Bravo", "47", "20", "27", At(948.437, f), At(930, f), "18", At(1380.728, f), At(1390, f), "9" },
                t[1].Where((c, i) => i != 1));
            Assert.Equal(new[] { "Alpha", "54", "15", "39", At(540.364, f), At(560, f), "20", At(900.607, f), At(920, f), "19" },
                t[2].Where((c, i) => i != 1));
            // Charlie: the first gate scores 31 from 30.546, and the missed 2S adds 300, giving
            // 331. No judged scores, so the total equals the raw score.
            Assert.Equal(new[] { "Charlie", "331", "0", "331", At(810.546, f), At(780, f), "31", At(1350.91, f), "MISSED", "300" },
                t[3].Where((c, i) => i != 1));
            // Delta has no schedule speed, so both etas fall at the start time and both gates are
            // missed: 600.
            Assert.Equal(new[] { "Delta", "0.0", "600", "0", "600", At(0, f), "MISSED", "300", At(0, f), "MISSED", "300" }, t[4]);
            // The speed comes from the schedule.
            Assert.Equal(Settings.DefaultSpeedUnits == Settings.SpeedUnits.Metric ? "11.1" : "6.0", t[2][1]);

            list.EventData.RallyPenalties.ApplyXTDPenalty = true;
            list.EventData.RallyPenalties.FractionalScoring = true;
            t = Table(Report(list, "Rally Results Extra Precision"));
            // The XTD column appears only when the penalty is applied, just after the total.
            Assert.Equal(new[] { "Total Score", "XTD", "Penalties", "Raw Score", "1S: eta" }, t[0].Skip(2).Take(5));
            const string ms = "HH:mm:ss.fff";
            // XTD: a point per 10 m off the course line, 2.224 + 4.448.
            Assert.Equal(new[] { "Alpha", "60.7", "6.7", "15.0", "39.0", At(540.3645, ms), At(560, ms), "19.6", At(900.6065, ms), At(920, ms), "19.4" },
                t[2].Where((c, i) => i != 1));
            Assert.Equal(new[] { "Bravo", "47.7", "0.0", "20.0", "27.7", At(948.4365, ms), At(930, ms), "18.4" }, t[1].Where((c, i) => i != 1).Take(8));
            // Charlie's fractional raw score is 30.546 + 300 = 330.546, so a missed gate still
            // counts a whole 300.
            Assert.Equal(new[] { "Charlie", "330.5", "0.0", "0.0", "330.5" }, t[3].Where((c, i) => i != 1).Take(5));
        }

        [Fact]
        public void ScheduleReportsGiveClockAndLegTimes()
        {
            TrackDataList list = Load();
            string[][] t = Table(Report(list, "Rally Schedule"));
            // T (TPBearing) has no column; A has a rule; the empty second custom column is left out.
            Assert.Equal(new[] { "Start", "GPS Name", "Boat Name", "Skipper", "Speed (Knots)", "Length (m)", "Sail No",
                "A*", "1S-1P", "2S-2P", "Finish" }, t[0]);
            // Headings plus the three scheduled boats. Delta has no row.
            Assert.Equal(4, t.Length);
            const string f = "HH:mm:ss";
            // The etas are rounded to whole seconds: 900.607 shows as At(901) and 1080.728 as
            // At(1081). Bravo's start column reads 10:05 local because of its 300 s offset.
            Assert.Equal(new[] { At(0, "HH:mm"), "GPS1", "Alpha", "Ann", "6.00", "9.5", "101", At(360, f), At(540, f), At(901, f), At(1081, f) }, t[1]);
            Assert.Equal(new[] { At(300, "HH:mm"), "GPS2", "Bravo", "Bob", "5.00", "11.0", "102", At(732, f), At(948, f), At(1381, f), At(1597, f) }, t[2]);

            t = Table(Report(list, "Rally Schedule Elapsed"));
            Assert.Equal(new[] { "2S-2P", "Finish", "Total" }, t[0].Skip(9));
            // Alpha's leg times from index 7 are A 360.243, gate 180.121, gate 360.243, finish
            // 180.121, then a total of 1080.728 rounded to 0:18:01.
            Assert.Equal(new[] { "0:06:00", "0:03:00", "0:06:00", "0:03:00", "0:18:01" }, t[1].Skip(7));
            // Bravo's legs are timed from its own start at 300 s. The total is 1596.874 - 300 =
            // 1296.874, shown as 0:21:37.
            Assert.Equal(new[] { "0:07:12", "0:03:36", "0:07:12", "0:03:36", "0:21:37" }, t[2].Skip(7));

            // ShowTimeMs is a process-wide static, so the finally block must restore it or later
            // reports would carry fractions.
            Settings.Rally.ShowTimeMs = true;
            try
            {
                t = Table(Report(list, "Rally Schedule"));
                Assert.Equal(new[] { At(360.245, "HH:mm:ss.ff"), At(1080.725, "HH:mm:ss.ff") }, new[] { t[1][7], t[1][10] });
                t = Table(Report(list, "Rally Schedule Elapsed"));
                // Alpha's leg to A and Bravo's total, in tenths.
                Assert.Equal(new[] { "0:06:00.2", "0:21:36.8" }, new[] { t[1][7], t[2][11] });
            }
            finally
            {
                Settings.Rally.ShowTimeMs = false;
            }
        }

        [Fact]
        public void PenaltiesReportHasATablePerPenalisedBoat()
        {
            EventData ed = Load().EventData;
            ed.RallyPenalties.ApplyXTDPenalty = true;
            // Through the event's XML and back.
            EventData copy = new EventData(ed.ToXml(new XmlDocument()));
            Assert.True(copy.RallyPenalties.ApplyXTDPenalty);
            Assert.False(copy.RallyPenalties.FractionalScoring);

            // A rally reporter built from EventData alone, without a track list.
            XmlDocument doc = ((DesktopReportFormatter)ReportFactory.CreateRallyReporter(copy, "Rally Penalties").Formatter).Document;
            // One table per boat that has judged scores. Charlie has none, so there are two
            // tables.
            Assert.Equal(2, doc.SelectNodes("/Report/Tables/Table").Count);
            Assert.Equal("Alpha", ((XmlElement)doc.SelectSingleNode("/Report/Tables/Table")).GetAttribute("title"));
            Assert.Equal(new[] { new[] { "Penalty", "Reason" }, new[] { "10", "Late check-in" }, new[] { "5", "No lights" }, new[] { "15", "TOTAL" } },
                Table(doc));
            // Bravo's single entry gets no TOTAL row, unlike Alpha's two.
            Assert.Equal(new[] { new[] { "Penalty", "Reason" }, new[] { "20", "Missed call" } }, Table(doc, 1));

            // The first two schedule boats are removed, leaving Charlie with no judged scores. The
            // report then has one titled placeholder table with no rows.
            copy.RallySchedule.Boats.RemoveRange(0, 2);
            doc = ((DesktopReportFormatter)ReportFactory.CreateRallyReporter(copy, "Rally Penalties").Formatter).Document;
            XmlElement table = (XmlElement)doc.SelectSingleNode("/Report/Tables/Table");
            Assert.Single(doc.SelectNodes("/Report/Tables/Table").Cast<XmlNode>());
            Assert.Equal("No penalties imposed", table.GetAttribute("title"));
            Assert.Empty(table.SelectNodes("Rows/Row").Cast<XmlNode>());
        }

        [Fact]
        public void FactoryListsAndBuildsEveryRallyReportAsHtml()
        {
            string[] names = ReportFactory.ListReports(EventData.EventType.Rally);
            Assert.Equal(new[] { "Rally Course", "Rally Course No Gates", "Rally Results", "Rally Results Extra Precision",
                "Rally Schedule", "Rally Schedule Elapsed", "Rally Penalties" }, names);
            // One RaceAPI builds every listed report in turn. Each call must return the path of an
            // existing .htm file.
            var api = new RaceAPI(Load(), new RaceData(), TimeSpan.FromSeconds(5));
            foreach (string name in names)
            {
                string path = api.CreateHtmlReport(name);
                Assert.EndsWith(".htm", path);
                Assert.True(File.Exists(path), name);
            }
        }
    }
}
