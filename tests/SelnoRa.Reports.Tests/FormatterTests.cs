/*
 * Checks the report formatters through their output. Fill gives each formatter the same two
 * tables; the desktop formatter then writes CSV, HTML and XML files under the reports directory
 * and returns their paths. The cloud formatter returns CSV and JSON text directly. Each formatter
 * returns a "not supported" message for a format it lacks. Further tests cover the no-data report
 * and which reports ReportFactory lists and builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    public class FormatterTests
    {
        /// <summary>
        /// Holds a quote and a backslash, so the XML and JSON checks show that the description
        /// comes back unescaped after parsing.
        /// </summary>
        private const string RedDesc = "Red \"A\" \\ fleet";

        /// <summary>Two tables of the same columns; the second column has no alignment (right).</summary>
        private static void Fill(IReportFormatter f)
        {
            // Worked: bearing 236 prints as SW, and 18.52 km/h prints as 19 km/h in metric, or as
            // exactly 10 knots, since 18.52 / 1.852 = 10.
            var ed = new EventData(EventData.EventType.Race, new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Local),
                TimeSpan.FromHours(1), 50.8, -1.3);
            ed.Wind.EstimatedBearing = 236;
            ed.Wind.SpeedKmh = 18.52;
            f.Initialize(ed, "Test Report", "Red", RedDesc);
            // Only the first column is given an alignment; the second falls back to right, as the
            // HTML and JSON checks expect.
            f.DefineHeadings(new List<string> { "Boat", "Time" }, new List<string> { "left" });
            f.AddRow(new List<string> { "Alpha", "01:05" });
            // The second table reuses the headings just defined, so only its name and description
            // are passed.
            f.AddSimilarTable("Blue", "Fleet blue");
            f.AddRow(new List<string> { "Bravo", "02:10" });
        }

        [Fact]
        public void DesktopFormatterWritesCsvHtmlAndXmlFiles()
        {
            var f = new DesktopReportFormatter("Test Report");
            Fill(f);
            Assert.Equal("SW", f.Document.DocumentElement.GetAttribute("windBearing"));
            Assert.Equal("19 km/h", f.Document.DocumentElement.GetAttribute("windSpeed"));

            string csv = f.CreateReport(ReportOutputFormat.CSV);
            // The path is in ReportsDir, with the title's space turned into an underscore.
            Assert.Equal(TrackLibrary.ReportsDir + "Test_Report.csv", csv);
            // The CSV puts all tables in one list, with a leading Table column holding each
            // table's name; its first line is the title and the race date.
            Assert.Equal(new[] { "# Test Report  14 Dec 2026", "Table, Boat, Time", "Red, Alpha, 01:05", "Blue, Bravo, 02:10" },
                File.ReadAllLines(csv));

            string html = File.ReadAllText(f.CreateReport(ReportOutputFormat.HTML));
            Assert.Contains("<h1>Test Report</h1>", html);
            Assert.Contains("<h2>Blue</h2>", html);
            Assert.Contains("Fleet blue", html);
            Assert.Contains("<th align=\"left\">Boat</th>", html);
            Assert.Contains("<td align=\"left\">Alpha</td>", html);
            Assert.Contains("<td align=\"right\">02:10</td>", html);

            var xml = new XmlDocument();
            xml.Load(f.CreateReport(ReportOutputFormat.XML));
            // Each table sits in its own Tables element, so Tables[1] and Tables[2] each hold one
            // Table.
            Assert.Equal(2, xml.SelectNodes("/Report/Tables/Table").Count);
            Assert.Equal(RedDesc, xml.SelectSingleNode("/Report/Tables[1]/Table/@desc").Value);
            Assert.Equal("Bravo", xml.SelectSingleNode("/Report/Tables[2]/Table/Rows/Row/Cell[1]").InnerText);

            // An unsupported format gives a message in place of a file path.
            Assert.Equal("Report format JSON not supported", f.CreateReport(ReportOutputFormat.JSON));
        }

        [Fact]
        public void CloudFormatterGivesCsvAndJsonText()
        {
            var f = new CloudReportFormatter("Test Report");
            // The speed unit is read while Fill runs, so the output stays in knots even though the
            // default is reset to metric before the report is made.
            Settings.DefaultSpeedUnits = Settings.SpeedUnits.Knots;
            try
            {
                Fill(f);
            }
            finally
            {
                Settings.DefaultSpeedUnits = Settings.SpeedUnits.Metric;
            }
            // The cloud CSV is returned as text with "\n" line ends, and its header carries no
            // date.
            Assert.Equal("# Test Report: \nTable, Boat, Time\nRed, Alpha, 01:05\nBlue, Bravo, 02:10\n",
                f.CreateReport(ReportOutputFormat.CSV));

            using (JsonDocument json = JsonDocument.Parse(f.CreateReport(ReportOutputFormat.JSON)))
            {
                JsonElement root = json.RootElement;
                Assert.Equal("Test Report", root.GetProperty("title").GetString());
                // Worked: 0.8 degrees * 60 = 48.000 minutes north; -1.3 gives 001°18.000'W, with
                // three-digit degrees and west for a negative longitude.
                Assert.Equal("50°48.000'N", root.GetProperty("lat").GetString());
                Assert.Equal("001°18.000'W", root.GetProperty("lon").GetString());
                Assert.Equal("SW", root.GetProperty("wind").GetProperty("bearing").GetString());
                Assert.Equal("10 knots", root.GetProperty("wind").GetProperty("speed").GetString());
                JsonElement tables = root.GetProperty("tables");
                Assert.Equal(2, tables.GetArrayLength());
                Assert.Equal(RedDesc, tables[0].GetProperty("desc").GetString());
                JsonElement headings = tables[1].GetProperty("headings");
                Assert.Equal("Boat", headings[0].GetProperty("hdg").GetString());
                Assert.Equal("left", headings[0].GetProperty("align").GetString());
                // A column with no alignment shows "right" both in the heading and in each of its
                // cells.
                Assert.Equal("right", headings[1].GetProperty("align").GetString());
                JsonElement cell = tables[1].GetProperty("rows")[0][1];
                Assert.Equal("02:10", cell.GetProperty("val").GetString());
                Assert.Equal("right", cell.GetProperty("align").GetString());
            }

            Assert.Equal("Report format HTML not supported", f.CreateReport(ReportOutputFormat.HTML));
        }

        [Fact]
        public void NoDataReportWritesHtmlXmlAndCsvFiles()
        {
            // A writer with only a name and no data still writes files, each saying that no data
            // is available.
            var report = new ReportWriterBase("No Data");

            string html = report.CreateHtmlReport();
            // The HTML file takes the ".htm" extension.
            Assert.Equal(TrackLibrary.ReportsDir + "No_Data.htm", html);
            Assert.Contains("<h2>No Data Available</h2>", File.ReadAllText(html));

            var xml = new XmlDocument();
            xml.Load(report.CreateXmlReport());
            Assert.Equal("No Data", xml.DocumentElement.GetAttribute("name"));
            // With no event, the course position is 0,0, printed as north and east.
            Assert.Equal("00°00.000'N", xml.DocumentElement.GetAttribute("courseLat"));
            Assert.Equal("000°00.000'E", xml.DocumentElement.GetAttribute("courseLon"));
            Assert.Equal("No Data Available", xml.SelectSingleNode("/Report/Tables/Table/@title").Value);

            // The CSV holds only the title line, with an empty date after two spaces, and a blank
            // line.
            Assert.Equal(new[] { "# No Data  ", "" }, File.ReadAllLines(report.CreateCsvReport()));
        }

        [Fact]
        public void OnlyRallyReportsAreLicensed()
        {
            // Only the rally reports are listed: race and general events get none.
            Assert.Empty(ReportFactory.ListReports(EventData.EventType.Race));
            Assert.Empty(ReportFactory.ListReports(EventData.EventType.General));
            Assert.Equal(new[] { "Rally Course", "Rally Course No Gates", "Rally Results", "Rally Results Extra Precision",
                "Rally Schedule", "Rally Schedule Elapsed", "Rally Penalties" },
                ReportFactory.ListReports(EventData.EventType.Rally));

            // Asking for a report that is not listed throws, and the message points to the licence
            // directory.
            var e = Assert.Throws<InvalidOperationException>(() => ReportFactory.CreateReporter(new TrackDataList(), "Race Results"));
            Assert.Contains("are you licensed?", e.Message);
            Assert.Contains(TrackLibrary.LicenseDir, e.Message);
        }
    }
}
