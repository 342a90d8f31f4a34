/*
 * Checks the race reports and placings on the four-boat TestRace, built through TestRace.Load with
 * options for fleets, training laps, handicap mode and custom stats. Reports are made with a
 * DesktopReportFormatter, and TestRace.Rows reads their rows as cells joined by "|". Times of day
 * in the expected rows come from Tod, so they hold in any time zone. Placings tests move the list
 * to a fix, then read the Rankings, StrictRankings and corrected lists of GetPlacings. The last
 * test saves a race and loads it back.
 */
using System;
using System.Linq;
using System.Xml;
using SelnoRa.Framework;
using SelnoRa.Model;
using Xunit;

namespace SelnoRa.Reports.Tests
{
    /// <summary>Race reports and placings on TestRace (its comment holds the hand-worked times).</summary>
    public class RaceReportTests
    {
        /// <summary>The time of day (local) at seconds after TestRace's start, as the reports print it.</summary>
        private static string Tod(double seconds)
        {
            // Worked: a local start at 10:00:00 with 400 s gives "10:06:40"; hours come from
            // TotalHours and are not padded, so a time past midnight prints as 24 or more.
            TimeSpan t = TestRace.Start.ToLocalTime().TimeOfDay + TimeSpan.FromSeconds(seconds);
            return string.Format("{0}:{1:d2}:{2:d2}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        private static string Names(TrackDataList list, System.Collections.Generic.IEnumerable<PlaceRank> ranks)
        {
            // Each PlaceRank holds the boat's index in the list, which is mapped back to its name.
            return string.Join(" ", ranks.Select(r => list[r.Index].Trackee.Name));
        }

        [Fact]
        public void RaceResultsPutTheDnfBoatLast()
        {
            // Delta did not finish: its qualified place is 5, one more than the four boats, and it
            // has no time; elapsed 06:40 is Bravo's 400 s.
            var r = new ReportRaceResults(TestRace.Load(), new DesktopReportFormatter("Race Results"));
            Assert.Equal(new[]
            {
                "1||Bravo|J24 5|" + Tod(400) + "|06:40|1",
                "2||Alpha|J24 5|" + Tod(500) + "|08:20|2",
                "3||Charlie|J24 7|" + Tod(800) + "|13:20|3",
                "5|DNF|Delta|J24 5|-|-|4"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void RaceResultsOfTwoFleetsShowTheStartOffset()
        {
            // The second fleet starts 05:00 later, so Charlie's 800 s elapsed ends at Tod(300 +
            // 800) = Tod(1100), and places restart at 1 in each fleet.
            var r = new ReportRaceResults(TestRace.Load(fleets: true), new DesktopReportFormatter("Race Results"));
            Assert.Equal(new[] { "1||Bravo|J24 5|00:00|" + Tod(400) + "|06:40|1", "2||Alpha|J24 5|00:00|" + Tod(500) + "|08:20|2" }, TestRace.Rows(r, 0));
            Assert.Equal(new[] { "1||Charlie|J24 7|05:00|" + Tod(1100) + "|13:20|1", "3|DNF|Delta|J24 5|05:00|-|-|2" }, TestRace.Rows(r, 1));
        }

        [Fact]
        public void TrainingResultsRankMoreLapsFirst()
        {
            TrackDataList list = TestRace.Load(training: true);
            var r = new ReportRaceResults(list, new DesktopReportFormatter("Race Results"));
            // Worked: Bravo's 600 s over 2 laps is 05:00 a lap, and Alpha's 750 s over 2 laps is
            // 06:15. Charlie's single lap is 13:20, so it ranks behind both despite its place
            // cell.
            Assert.Equal(new[]
            {
                "1||Bravo|J24 5|" + Tod(600) + "|1|2|05:00",
                "2||Alpha|J24 5|" + Tod(750) + "|2|2|06:15",
                "3||Charlie|J24 7|" + Tod(800) + "|3|1|13:20",
                "5|DNF|Delta|J24 5|-|4|0|-"
            }, TestRace.Rows(r));
            // Bravo at its second A (fix 20, 400 s): one lap done, not finished; predicted as if it
            // finished after this lap: 1000 m to go (B, then the finish) after 1000 m made, so 800 s.
            PlaceRank bravo = Placings.ComputePlaceRank(list.EventData, 1, list[1], 20);
            Assert.Equal((1, false, 800.0), (bravo.LapCount, bravo.Finished, Math.Round(bravo.Score, 3)));
        }

        [Fact]
        public void HandicapRaceResultsRankByCorrectedTime()
        {
            var r = new ReportHandicapRaceResults(TestRace.Load(), new DesktopReportFormatter("Handicap Race Results"));
            // Worked: Bravo 400 s * 1.3 = 520 s (08:40); Charlie (800 + 60) * 0.75 = 645 s
            // (10:45); Delta's predicted 450.5 s * 0.9 = 405.45 s, shown in brackets as (06:45).
            Assert.Equal(new[]
            {
                "1||Alpha|J24 5|" + Tod(500) + "|2|08:20|08:20|1",
                "2||Bravo|J24 5|" + Tod(400) + "|1|06:40|08:40|2",
                "3||Charlie|J24 7|" + Tod(800) + "|3|13:20|10:45|3",
                "5|DNF|Delta|J24 5|-|4|-|(06:45)|4"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void HandicapTrainingResultsGiveTheTimeALap()
        {
            // Lap times: Alpha 750 / 2 laps, Bravo 600 / 2, Charlie 800 / 1; corrected (tcc): Alpha
            // 750 / 2, Bravo 780 / 2, Charlie (800 + 60) * 0.75.
            var r = new ReportHandicapRaceResults(TestRace.Load(training: true), new DesktopReportFormatter("Handicap Race Results"));
            // Worked: Alpha 750 / 2 = 375 s (06:15); Bravo 600 * 1.3 / 2 = 390 s (06:30), so Alpha
            // ranks first once times are corrected.
            Assert.Equal(new[]
            {
                "1||Alpha|J24 5|" + Tod(750) + "|2|2|06:15|06:15|1",
                "2||Bravo|J24 5|" + Tod(600) + "|1|2|05:00|06:30|2",
                "3||Charlie|J24 7|" + Tod(800) + "|3|1|13:20|10:45|3",
                "5|DNF|Delta|J24 5|-|4|0|-|(06:45)|4"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void ResultsOfARaceWithNoBoatsHaveNoRows()
        {
            var list = new TrackDataList();
            // An event with no boats still writes the table headings, but no rows.
            list.EventData = new EventData(EventData.EventType.Race, TestRace.Start, TimeSpan.FromHours(1), 50.8, -1.3);
            foreach (ReportWriter r in new ReportWriter[] { new ReportRaceResults(list, new DesktopReportFormatter("Race Results")),
                new ReportHandicapRaceResults(list, new DesktopReportFormatter("Handicap Race Results")) })
            {
                Assert.NotNull(((DesktopReportFormatter)r.Formatter).Document.SelectSingleNode("//Table/Headings"));
                Assert.Empty(TestRace.Rows(r));
            }
        }

        [Fact]
        public void ScratchLegPlacingsGiveEachLegsPlaceAndTime()
        {
            var r = new ReportLegPlacings(TestRace.Load(), new DesktopReportFormatter("Scratch Leg Placings"));
            // A bracketed time such as Delta's (07:30) is a prediction, since Delta never
            // finished; "-" marks a leg Delta has no time for. Charlie's last cell is 14:20, its
            // 860 s score, not its 800 s finish.
            Assert.Equal(new[]
            {
                "Bravo|J24 5|1|06:40|1|03:20|1|05:00|1|06:40",
                "Delta|J24 5|2|(07:30)|2|03:45|-|-",
                "Alpha|J24 5|3|08:20|3|04:10|2|06:15|3|08:20",
                "Charlie|J24 7|4|13:20|4|06:40|3|10:00|4|14:20"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void HandicapLegPlacingsRankEachLegByCorrectedPrediction()
        {
            var r = new ReportHandicapLegPlacings(TestRace.Load(), new DesktopReportFormatter("Handicap Leg Placings"));
            // Rows are ordered by corrected place; the third cell is each boat's handicap factor,
            // used in the corrected times: Delta 450.5 * 0.9 = 405.45 s, shown as (06:45).
            Assert.Equal(new[]
            {
                "Delta|J24 5|0.9000|2|(07:30)|1|(06:45)|1|-|-",
                "Alpha|J24 5|1.0000|3|08:20|2|08:20|2|1|1",
                "Bravo|J24 5|1.3000|1|06:40|3|08:40|3|2|2",
                "Charlie|J24 7|0.7500|4|13:20|4|10:45|4|3|3"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void HandicapPositionGainsCompareEachLegWithTheLast()
        {
            var r = new ReportHandicapPositionGains(TestRace.Load(), new DesktopReportFormatter("Handicap Positions Gained and Lost"));
            // Rows come in the same order as the handicap leg placings, with Delta's row ending
            // early because it has no leg 2.
            Assert.Equal(new[]
            {
                "Delta|J24 5|2|1|1|0|-",
                "Alpha|J24 5|3|2|2|0|-1|0",
                "Bravo|J24 5|1|3|3|0|-1|0",
                "Charlie|J24 7|4|4|4|0|-1|0"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void HandicapTimeGainsCompareCorrectedLegTimesWithTheWinner()
        {
            // Winner Delta: leg 1 225.25 s * 0.9 = 202.725 s; it has no leg 2, so later legs have no cells.
            var r = new ReportHandicapTimeGains(TestRace.Load(), new DesktopReportFormatter("Handicap Leg Times Gained and Lost"));
            // Worked: totals against Delta's 405.45 s give Alpha 500 - 405.45 = 94.55 s (+01:34)
            // and Bravo 520 - 405.45 = 114.55 s (+01:54), so seconds are cut. On leg 1, Alpha's
            // 250 s - 202.725 gives +00:47, and Charlie's 400 * 0.75 - 202.725 gives +01:37.
            Assert.Equal(new[]
            {
                "Delta|J24 5|2|(07:30)|1|(06:45)|00:00|00:00",
                "Alpha|J24 5|3|08:20|2|08:20|+01:34|+00:47",
                "Bravo|J24 5|1|06:40|3|08:40|+01:54|+00:57",
                "Charlie|J24 7|4|13:20|4|10:45|+03:59|+01:37"
            }, TestRace.Rows(r));
        }

        [Fact]
        public void CurrentPlacingsAtTheLatestFix()
        {
            // Pins the length unit to metric, so Delta's distance prints as 700 whatever an
            // earlier test left behind.
            Settings.DefaultLengthUnits = Settings.LengthUnits.Metric;
            TrackDataList list = TestRace.Load();
            var r = new ReportCurrentPlacings(list, true, new DesktopReportFormatter("Current Placings"));
            Assert.Equal(new[] { "Bravo|1|3|0|0|0|00:00", "Delta|2|1|1|700|700|00:00", "Alpha|3|2|0|0|0|00:00", "Charlie|4|4|0|0|0|00:00" },
                TestRace.Rows(r).Select(row => string.Join("|", row.Split('|').Where((c, i) => i != 1 && i < 8))).ToArray());
        }

        [Fact]
        public void TrackPointsAreGroupedByBoatKeepingARepeatedNameApart()
        {
            var doc = new XmlDocument();
            // Renames Charlie to Alpha, so two boats share a name.
            doc.LoadXml(TestRace.Xml().Replace("name=\"Charlie\"", "name=\"Alpha\""));
            var list = new TrackDataList();
            list.LoadRace(doc.DocumentElement);
            var points = new RaceAPI(list, new RaceData(), TimeSpan.FromSeconds(1)).TrackPoints;
            // The second boat named Alpha is keyed "Alpha: 2", and keys stay in list order; Delta
            // has 14 fixes against 21 for the others.
            Assert.Equal(new[] { "Alpha", "Bravo", "Alpha: 2", "Delta" }, points.Keys);
            Assert.Equal(new[] { 21, 21, 21, 14 }, points.Values.Select(p => p.Count));
            // Fix 20 is the last of the renamed Charlie, at 800 s after the start.
            RaceAPI.TrackPoint last = points["Alpha: 2"][20];
            Assert.Equal(TestRace.Start.AddSeconds(800), last.Utc);
            Assert.Equal(TestRace.Lat(0), last.Lat, 9);
        }

        [Fact]
        public void StrictRankingsPutResultsThatAreNotFinishesLast()
        {
            TrackDataList list = TestRace.Load();
            // Moves to the last fix, so placings reflect the end of the race.
            list.GotoLast();
            Placings p = list.GetPlacings("");
            // Rankings place Delta second by its predicted 450.5 s; StrictRankings move it behind
            // every finisher, though its qualified place is 5 in both lists.
            Assert.Equal("Bravo Delta Alpha Charlie", Names(list, p.Rankings));
            Assert.Equal(new[] { 1, 5, 3, 4 }, p.Rankings.Select(r => r.QualifiedPlace));
            Assert.Equal("Bravo Alpha Charlie Delta", Names(list, p.StrictRankings));
            Assert.Equal(new[] { 1, 2, 3, 4 }, p.StrictRankings.Select(r => r.Place));
            Assert.Equal(new[] { 1, 2, 3, 5 }, p.StrictRankings.Select(r => r.QualifiedPlace));
            Assert.Equal("Alpha Bravo Charlie Delta", Names(list, p.StrictCorrectedRankings));
            PlaceRank charlie = p.StrictRankings[2];
            // Worked: Charlie's score is 860 s, its raw and finish time 800 s, so 60 s is added to
            // the score only.
            Assert.Equal(new[] { 860.0, 800, 800 }, new[] { charlie.Score, charlie.RawScore, charlie.FinishTime.TotalSeconds });
        }

        [Theory]
        [InlineData("none", "Bravo 400 Delta 450.5 Alpha 500 Charlie 860")]
        [InlineData("tcc", "Delta 405.45 Alpha 500 Bravo 520 Charlie 645")]
        [InlineData("rating", "Bravo 300.5 Delta 430.5 Alpha 500 Charlie 810.5")]
        public void CorrectedTimesFollowTheHandicapMode(string mode, string expected)
        {
            // Worked for "tcc": Delta 450.5 * 0.9 = 405.45, Bravo 400 * 1.3 = 520, Charlie 860 *
            // 0.75 = 645; "none" leaves the scores unchanged.
            TrackDataList list = TestRace.Load(handicap: mode);
            list.GotoLast();
            Assert.Equal(expected, string.Join(" ", list.GetPlacings("").CorrectedRankings
                .Select(r => list[r.Index].Trackee.Name + " " + Math.Round(r.Score, 3).ToString(TtMath.NumberFormat))));
        }

        [Fact]
        public void PlacingsAreTakenAtTheCurrentFix()
        {
            // Bravo at 240 s (y 800, leg 2) is current: Alpha is at y 900, Charlie at y 600, Delta at A.
            TrackDataList list = TestRace.Load();
            // Boat 1 is Bravo; fix 12 is 240 s into its track, and the placings are taken at that
            // time rather than at each boat's last fix.
            list.CurrentIndex = 1;
            list.CurrentTrack.Navigate(12);
            Placings p = list.GetPlacings("");
            Assert.Equal("Bravo Delta Alpha Charlie", Names(list, p.Rankings));
            Assert.Equal(new[] { 400, 450.5, 500, 800 }, p.Rankings.Select(r => Math.Round(r.Score, 3)));
            // No boat has finished at 240 s, so every score is a prediction.
            Assert.DoesNotContain(p.Rankings, r => r.Finished);
            // Each boat's distance to the leader, Bravo, whose own distance is 0.
            Assert.Equal(new[] { 0.0, 200, 300, 600 }, p.Rankings.Select(r => Math.Round(p.DistanceToFirst(r.Index), 3)));
        }

        [Fact]
        public void SaveRaceWritesTheFormLoadRaceReads()
        {
            // Loads with two fleets and a custom stat, and sets a live status, so the saved
            // document has to carry all of them.
            TrackDataList list = TestRace.Load(fleets: true, stat: true);
            list.Status = TrackDataList.LiveStatus.PreStart;
            var copy = new TrackDataList();
            copy.LoadRace(list.SaveRace().DocumentElement);
            Assert.Equal(new object[] { 7, TrackDataList.LiveStatus.PreStart, 4, "Heel angle" },
                new object[] { copy.RaceId, copy.Status, copy.Count, copy.CustomStats[0].LongName });
            // Index 2 is Charlie, whose handicap factor, fleet, fix count, the heel stat at fix 11
            // (740 s) and the 800 s finish all survive the round trip.
            TrackData charlie = copy[2];
            Assert.Equal(new object[] { "Charlie", "Blue", 0.75, 45.837, 21 },
                new object[] { charlie.Trackee.Name, charlie.Trackee.Fleet, charlie.Trackee.GetTcc(""), charlie.Trackee.GetTod("x"), charlie.CurrentTrack.Count });
            LogRecord fix = charlie.CurrentTrack[11];
            Assert.Equal(new object[] { TestRace.Start.AddSeconds(740), 20.0 }, new object[] { fix.utc, fix.Stats["heel"] });
            Assert.Equal(TimeSpan.FromSeconds(800), charlie.FinishTime);
        }
    }
}
