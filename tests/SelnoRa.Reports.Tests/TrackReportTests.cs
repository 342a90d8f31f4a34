using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    /// <summary>
    /// Reports built on legs and tack runs, on TestRace (its comment holds the boats' times; wind
    /// from 0, so north and south are both starboard, upwind and downwind) and on extra boats.
    /// </summary>
    public class TrackReportTests
    {
        public TrackReportTests()
        {
            Settings.DefaultSpeedUnits = Settings.SpeedUnits.Metric;
            Settings.DefaultLengthUnits = Settings.LengthUnits.Metric;
        }

        private static XmlDocument Doc(ReportWriter report) { return ((DesktopReportFormatter)report.Formatter).Document; }

        private static string P(double x, double y)
        {
            double lon = -1.3 + x / (TestRace.MetresPerDegree * Math.Cos(50.8 * Math.PI / 180));
            return string.Format(CultureInfo.InvariantCulture, "lat=\"{0:R}\" lon=\"{1:R}\"", TestRace.Lat(y), lon);
        }

        /// <summary>A boat from (x metres east, y metres north, seconds after the start) triples.</summary>
        private static string Boat(string name, params double[] xyt)
        {
            var sb = new StringBuilder("<Boat name=\"" + name + "\" details=\"\">");
            for (int i = 0; i < xyt.Length; i += 3)
                sb.Append("<Fix utc=\"" + TestRace.Start.AddSeconds(xyt[i + 2]).ToString("o", CultureInfo.InvariantCulture) + "\" " + P(xyt[i], xyt[i + 1]) + "/>");
            return sb.Append("</Boat>").ToString();
        }

        [Fact]
        public void LegsSummaryRanksEachLegByTimeWithTheStatMean()
        {
            var r = new ReportLegsTable(TestRace.Load(stat: true), new DesktopReportFormatter("Legs Summary"));
            // Adjusted by tcc: Bravo 200 * 1.3, Delta 225.25 * 0.9; VMG is the course made good.
            Assert.Equal(new[]
            {
                "Bravo|1000|03:20|04:20|0|0|18.00|18.00|18.00|18.00|10.0",
                "Delta|1000|03:45|03:22|0|0|15.98|15.98|15.98|15.98|10.0",
                "Alpha|1000|04:10|04:10|0|0|14.40|14.40|14.40|14.40|10.0",
                "Charlie|1000|06:40|05:00|0|0|9.00|9.00|9.00|9.00|10.0"
            }, TestRace.Rows(r));
            Assert.Equal(new[] { "Upwind Stbd", "Downwind Stbd", "Downwind Stbd" },
                Doc(r).SelectNodes("//Table/@desc").Cast<XmlNode>().Select(a => a.Value));
            // Leg 2 runs from the fix at A (heel 10) to the fix at B: (10 + 5 * 20) / 6; Delta has no leg 2.
            Assert.Equal(new[] { "Bravo|500|01:40", "Alpha|500|02:05", "Charlie|500|03:20" }, TestRace.Rows(r, 1).Select(x => string.Join("|", x.Split('|').Take(3))));
            Assert.EndsWith("|18.3", TestRace.Rows(r, 1)[1]);
        }

        [Fact]
        public void TacksSummarySplitsRunsAtEachTackAndLeg()
        {
            // Echo beats to A: NE (port) 424 m in 100 s, then NW and N (starboard), and stops at A.
            string echo = Boat("Echo", 0, 0, 0, 150, 150, 50, 300, 300, 100, 0, 600, 200, 0, 1000, 300);
            TrackDataList list = TestRace.Load(TestRace.Xml(stat: true).Replace("</Race>", echo + "</Race>"));
            var r = new ReportTacksTable(list, new DesktopReportFormatter("Tacks Summary"));
            // A leg's run ends at the fix before the next boundary and is measured to that boundary.
            Assert.Equal(new[]
            {
                "Leg 1 Upwind Stbd|01 Stbd|1000|04:10|0|0|14.40|14.40|14.40|14.40|14.40|10.0",
                "Leg 2 Downwind Stbd|01 Stbd|500|02:05|0|180|14.40|14.40|14.40|14.40|14.40|18.3",
                "Leg 3 Downwind Stbd|01 Stbd|500|02:05|0|180|14.40|14.40|14.40|14.40|14.40|20.0",
                "Finish|01 Stbd|0|00:00|0|0|0.00|0.00|0.00|0.00|0.00|20.0"
            }, TestRace.Rows(r, 0));
            // Run 2: 424 + 400 m, bearing 337 (atan 300/700), 23 degrees off it to starboard going N;
            // VMG wind 14.84 * cos 23.2; VMG course (1761.6 - 1000) m in 200 s. The leg keeps its first name.
            Assert.Equal(new[]
            {
                "Leg 1 Upwind Port|01 Port|424|01:40|0|45|10.80|8.58|15.27|15.27|15.27|-",
                "Leg 1 Upwind Port|02 Stbd|824|03:20|23|337|13.64|13.71|14.84|14.40|15.27|-",
                "Leg 2 Upwind Stbd|01 Stbd|0|00:00|0|0|0.00|0.00|0.00|0.00|0.00|-"
            }, TestRace.Rows(r, 4));
        }

        [Fact]
        public void MarkRoundingsGiveATablePerFleet()
        {
            var r = new ReportMarkRoundings(TestRace.Load(fleets: true), new DesktopReportFormatter("Mark Roundings"));
            Assert.Equal(new[] { "Bravo|J24 5|06:40|1|1", "Alpha|J24 5|08:20|1|1" }, TestRace.Rows(r, 0));
            // Blue is ranked at Charlie's last fix: Delta's predicted 450.5 s before Charlie's 800 + 60.
            Assert.Equal(new[] { "Delta|J24 5||0|0", "Charlie|J24 7|13:20|1|1" }, TestRace.Rows(r, 1));

            var empty = new TrackDataList { EventData = new EventData(EventData.EventType.Race, TestRace.Start, TimeSpan.FromHours(1), 50.8, -1.3) };
            Assert.Empty(Doc(new ReportMarkRoundings(empty, new DesktopReportFormatter("Mark Roundings"))).SelectNodes("//Row"));
        }

        [Fact]
        public void LapTimesEndALapEveryCourseLengthOfLegs()
        {
            // Legs: start, A, B, A, B, finish; lap i ends at Legs[2 i], the i-th B. The race is at its
            // end as RaceAPI leaves it (GotoLast), so placings are at Charlie's finish (800 s).
            TrackDataList list = TestRace.Load(training: true);
            list.GotoLast();
            var r = new ReportLapTimes(list, new DesktopReportFormatter("Lap Times"));
            Assert.Equal(new[] { "Name", "Details", "Place", "Status", "Finish", "Lap Time", "Lap 1", "Lap 2" },
                Doc(r).SelectNodes("//Heading").Cast<XmlNode>().Select(h => h.InnerText));
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1||10:00|05:00|05:00|03:20",
                "Alpha|J24 5|2||12:30|06:15|06:15|04:10",
                "Charlie|J24 7|3||13:20|14:20|10:00|-",
                "Delta|J24 5|4|DNF|07:30|(07:30)|-|-"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void LegTimesShowTheLegInProgressEstimated()
        {
            // Delta's leg 2: 500 m at its speed, 112.6 s.
            var r = new ReportLegTimes(TestRace.Load(), new DesktopReportFormatter("Leg Times"));
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1|06:40|03:20|01:40|01:40",
                "Delta|J24 5|2|(07:30)|03:45|(01:52)",
                "Alpha|J24 5|3|08:20|04:10|02:05|02:05",
                "Charlie|J24 7|4|13:20|06:40|03:20|03:20"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void RelativeLegTimesAreBehindTheLegsBest()
        {
            var r = new ReportRelativeLegTimes(TestRace.Load(), new DesktopReportFormatter("Relative Leg Times"));
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1|06:40|00:00|00:00|00:00",
                "Delta|J24 5|2|(07:30)|00:25|(00:12)",
                "Alpha|J24 5|3|08:20|00:50|00:25|00:25",
                "Charlie|J24 7|4|13:20|03:20|01:40|01:40"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void PositionGainsCompareEachMarkWithThePlaceBefore()
        {
            // At 30 s the boats are ranked by predicted finish; Charlie (still at the line) is last.
            var r = new ReportPositionGains(TestRace.Load(), new DesktopReportFormatter("Positions Gained and Lost"));
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1|1|0|0|0",
                "Delta|J24 5|2|2|0|-",
                "Alpha|J24 5|3|3|0|-1|0",
                "Charlie|J24 7|4|4|0|-1|0"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void PositionGainsAt30SecondsAreTakenAtEachFleetsOwnStart()
        {
            // Alpha (Red) reaches 100 m at 15 s instead of 25 s: at 10:00:30 it leads Bravo (predicted
            // 300 s against 400 s). After GotoLast the current track is Charlie (Blue, first fix 10:05:00).
            var list = TestRace.Load(TestRace.Xml(fleets: true).Replace("10:00:25Z", "10:00:15Z"));
            list.GotoLast();
            var r = new ReportPositionGains(list, new DesktopReportFormatter("Positions Gained and Lost"));
            Assert.Equal(new[] { "Bravo|J24 5|1|2|-1|0|0", "Alpha|J24 5|2|1|+1|0|0" }, TestRace.Rows(r, 0));
        }

        [Fact]
        public void TimeGainsCompareEachLegWithTheWinners()
        {
            // Charlie's race time has its 60 s penalty: 860 - 400.
            var r = new ReportTimeGains(TestRace.Load(), new DesktopReportFormatter("Leg Times Gained and Lost"));
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1|06:40|00:00|00:00|00:00|00:00",
                "Delta|J24 5|2|(07:30)|(+00:50)|+00:25|(+00:12)",
                "Alpha|J24 5|3|08:20|+01:40|+00:50|+00:25|+00:25",
                "Charlie|J24 7|4|13:20|+07:40|+03:20|+01:40|+01:40"
            }, TestRace.Rows(r));

            // Blue's first, Delta, has no leg 3 to compare Charlie's with: 860 - 450.5, 400 - 225.25, 200 - 112.6.
            r = new ReportTimeGains(TestRace.Load(fleets: true), new DesktopReportFormatter("Leg Times Gained and Lost"));
            Assert.Equal(new[] { "Delta|J24 5|1|(07:30)|(00:00)|00:00|(00:00)", "Charlie|J24 7|2|13:20|+06:49|+02:54|+01:27|" }, TestRace.Rows(r, 1));
        }

        [Fact]
        public void BoundariesAreTheFirstFixesNearEachMarkOrLineInTurn()
        {
            // Mark B becomes the gate 1S-1P from (-40, 500) to (200, 500): Alpha passes 80 m from its middle.
            string gate = "<Gate name=\"1S-1P\" laid=\"true\"><Mark name=\"1S\" " + P(-40, 500) + "/><Mark name=\"1P\" " + P(200, 500) + "/></Gate>";
            // Echo: on the line before the start, 60 m off it at the start, starts at 20 s; 70 m
            // from A, then 40 m; 60 m short of the gate, then on it; 60 m past the finish line's end, then 10 m.
            string echo = Boat("Echo", 0, 0, -10, 0, -60, 0, 0, 0, 20, 70, 1000, 200, 0, 1040, 220,
                100, 440, 300, 180, 500, 320, 110, 0, 380, 45, 10, 400);
            TrackDataList list = TestRace.Load(TestRace.Xml().Replace("<Course fleet=\"\" marks=\"A B\"/>", gate + "<Course fleet=\"\" marks=\"A 1S-1P\"/>")
                .Replace("</Race>", echo + "</Race>"));
            Track alpha = list[0].CurrentTrack, e = list[4].CurrentTrack;
            Assert.Equal(new[] { 0, 10, 15, 20 }, Enumerable.Range(0, alpha.Legs.Count).Select(i => alpha.Legs[i]));
            Assert.Equal(new[] { 2, 4, 6, 8 }, Enumerable.Range(0, e.Legs.Count).Select(i => e.Legs[i]));
            Assert.Equal(new[] { 0, 1, 1, 2, 3, 4 }, new[] { 1, 2, 3, 4, 7, 8 }.Select(e.GetLeg));
            Assert.Equal(new[] { "Start", "Leg 3", "Finish" }, new[] { 0, 3, 4 }.Select(l => Track.GetLegName(4, l)));
        }

        [Fact]
        public void GotoTimeMovesToTheLastFixAtOrBeforeAndTellsTheList()
        {
            TrackDataList list = TestRace.Load();
            var seen = new List<string>();
            list.TrackNavigationEvent += (td, oldIx, oldLeg, oldTack, newLeg, newTack) =>
                seen.Add(td.Trackee.Name + " " + oldIx + " " + oldLeg + " " + oldTack + " " + newLeg + " " + newTack);
            Track alpha = list[0].CurrentTrack;
            Assert.Equal(20, alpha.CurrentRecord.Index);
            alpha.GotoTime(TestRace.Start.AddSeconds(274));   // fixes every 25 s: y 1000 at 250 s is A
            Assert.Equal(10, alpha.CurrentRecord.Index);
            alpha.GotoTime(TestRace.Start.AddSeconds(275));
            alpha.GotoTime(TestRace.Start.AddSeconds(275));
            alpha.GotoTime(TestRace.Start.AddHours(-1));
            Assert.Same(alpha[0], alpha.CurrentRecord);
            // Tack 1 is starboard; the finish fix has passed 4 boundaries.
            Assert.Equal(new[] { "Alpha 20 4 1 2 1", "Alpha 10 2 1 2 1", "Alpha 11 2 1 1 1" }, seen);
        }
    }
}
