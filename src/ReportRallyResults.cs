/*
 * Builds the rally results table, with one row per active competitor sorted by ascending total
 * score. Each row gives boat speed and score totals, then for every gate mark on the default
 * course the expected time, actual time and score. ReportRow reserves cells for totals that can
 * only be filled once all gate and judged scores are summed. It returns the row with its total in
 * a RallyRow, so the constructor can sort the rows before adding them.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Pairs a finished table row with the total it is sorted by. CompareTo orders by ascending
    /// Score, so rows.Sort puts the lowest total first.
    /// </summary>
    struct RallyRow : IComparable<RallyRow>
    {
        public readonly double Score;
        public readonly List<string> Row;

        public RallyRow(double score, List<string> row)
        {
            this.Score = score;
            this.Row = row;
        }

        public int CompareTo(RallyRow other)
        {
            return this.Score.CompareTo(other.Score);
        }
    }


    class ReportRallyResults : ReportWriter
    {
        /// <summary>
        /// When set, gate times are written with milliseconds.
        /// </summary>
        bool _extraPrecision;

        public ReportRallyResults(EventData eventData, bool extraPrecision, IReportFormatter formatter) : base("Rally Results", formatter)
        {
            Initialize(eventData, "Rally Results for: " + eventData.NameContext, null, null);

            _extraPrecision = extraPrecision;

            RallyResults results = eventData.RallyResults;

            // Optional columns follow the fixed three in the order XTD, Penalties, Raw Score, and
            // ReportRow fills its reserved cells in that same order.
            List<string> headings = new List<string>(new string[] { "Boat", "Speed", "Total Score" });
            List<string> alignments = new List<string>(new string[] { "left" });

            if (eventData.RallyPenalties.ApplyXTDPenalty)
                headings.Add("XTD");

            bool hasJudgedResults = results.HasJudgedResults;
            if (hasJudgedResults)
                headings.Add("Penalties");

            if (eventData.RallyPenalties.ApplyXTDPenalty || hasJudgedResults)
                headings.Add("Raw Score");
            

            // Each gate mark on the default course adds three columns, named after its GateA.
            foreach (string m in eventData.DefaultCourse)
            {
                if (GateMark.IsGateMark(m))
                {
                    GateMark gm = eventData.GetMark(m) as GateMark;
                    headings.Add(gm.GateA.Name + ": eta");
                    headings.Add(gm.GateA.Name + ": actual");
                    headings.Add(gm.GateA.Name + ": score");
                }
            }

            DefineHeadings(headings, alignments);
            {
                List<RallyRow> rows = new List<RallyRow>();

                foreach (RallyResult result in eventData.RallyResults.Results)
                {
                    // Only entries whose track data is active and whose trackee is a competitor
                    // get a row.
                    if (result.TrackData.IsActive && result.TrackData.Trackee.IsCompetitor)
                        rows.Add(ReportRow(result, hasJudgedResults, eventData));
                }

                SortRallyRows(rows);

                foreach (RallyRow r in rows)
                    AddRow(r.Row);
            }
        }

        void SortRallyRows(List<RallyRow> rows)
        {
            rows.Sort();
        }

        RallyRow ReportRow(RallyResult result, bool hasJudgedResults, EventData eventData)
        {
            List<string> row = new List<string>();

            double gateScoreSum = 0.0;
            double judgedScoreSum = 0.0;
            double xtdScoreSum = 0.0;

            Trackee trackee = result.TrackData.Trackee;

            row.Add(trackee.Moniker);
            // Speed is stored in km/h and converted to knots unless the default units are metric,
            // and is shown to one decimal either way.
            if (Settings.DefaultSpeedUnits == Settings.SpeedUnits.Metric)
                row.Add(trackee.SpeedKmh.ToString("F1"));
            else
                row.Add(TtMath.SpeedKnots(trackee.SpeedKmh).ToString("F1"));

            // Total score
            row.Add("");

            string timeFormat = _extraPrecision ? "HH:mm:ss.fff" : "HH:mm:ss";

            if (eventData.RallyPenalties.ApplyXTDPenalty)
                row.Add("");

            // The penalties cell written here is later replaced with FormatScore's output.
            if (hasJudgedResults)
            {
                foreach (RallyJudgedResult jm in result.JudgedResults)
                {
                    judgedScoreSum += jm.Score;
                }

                row.Add(judgedScoreSum.ToString("F0", TtMath.NumberFormat));
            }

            if (eventData.RallyPenalties.ApplyXTDPenalty || hasJudgedResults)
            {
                // raw score
                row.Add("");
            }

            foreach (RallyGateResult gateResult in result.GateResults)
            {
                DateTime eta = gateResult.ExpectedUtc;

                // The expected time is shown in local time, and the actual time is that local time
                // shifted by the gate error; for example, 10:00:00 with an error of +12 s gives
                // 10:00:12.
                DateTime et = eta.ToLocalTime();

                row.Add(et.ToString(timeFormat));

                if (gateResult.IsGateMiss)
                {
                    row.Add("MISSED");
                }
                else
                {
                    DateTime at = DateUtils.AddTimeSpan(et, gateResult.GateError);
                    row.Add(at.ToString(timeFormat));
                }

                double gateScore = gateResult.Score;

                // Fractional scoring shows one decimal, and otherwise whole numbers.
                if (eventData.RallyPenalties.FractionalScoring)
                    row.Add(gateScore.ToString("F1", TtMath.NumberFormat));
                else
                    row.Add(gateScore.ToString("F0", TtMath.NumberFormat));

                gateScoreSum += gateScore;

                xtdScoreSum += gateResult.XTDScore; 

            }

            // The total adds gate, judged and XTD scores; for example, 12 + 5 + 3 gives 20, while
            // the Raw Score cell shows the gate sum of 12 alone.
            double totalScore = gateScoreSum + judgedScoreSum + xtdScoreSum;
            row[2] = FormatScore(eventData, totalScore);

            // Reserved cells are filled in heading order, starting just after Total Score. With
            // both XTD and judged results present, XTD is cell 3, Penalties is cell 4 and Raw
            // Score is cell 5.
            int nextColumn = 3;
            if (eventData.RallyPenalties.ApplyXTDPenalty)
            {
                row[nextColumn++] = FormatScore(eventData, xtdScoreSum);
            }
            if (hasJudgedResults)
            {
                row[nextColumn++] = FormatScore(eventData, judgedScoreSum);
            }
            if (eventData.RallyPenalties.ApplyXTDPenalty || hasJudgedResults)
            {
                row[nextColumn++] = FormatScore(eventData, gateScoreSum);
            }

            return new RallyRow(totalScore, row);
        }

        private string FormatScore(EventData ed, double score)
        {
            if (ed.RallyPenalties.FractionalScoring)
                return score.ToString("F1", TtMath.NumberFormat);
            else
                return score.ToString("F0", TtMath.NumberFormat);
        }
    }
}
