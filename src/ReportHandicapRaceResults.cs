/*
 * Builds a handicap race results table for a race event: one sub-table per fleet, or a single
 * table for the default course when no fleets are in use. The constructor settles the column set
 * from the event type and start mode. ReportResults then adds rows in corrected-ranking order, and
 * each row lists its cells in the same order as those headings.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Framework;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    public class ReportHandicapRaceResults : ReportWriter
    {
        private TrackDataList _tdList = null;

        #region Constructors

        /// <summary>
        /// Returns before Initialize when the list or its EventData is missing, or when the list is
        /// not a race event, leaving the report with no headings or rows.
        /// </summary>
        public ReportHandicapRaceResults( TrackDataList tdList,
                                          IReportFormatter formatter) : base ("Handicap Race Results", formatter)
        {
            _tdList = tdList;

            if (_tdList == null || _tdList.EventData == null || !_tdList.IsRaceEvent)
            {
                return;
            }

            EventData eventData = _tdList.EventData;

            string[] fleets = eventData.GetFleetsIfInUse();
            // The first fleet, if any, titles the initial table; later fleets get their own tables
            // through AddNewTable.
            string fleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetName = fleet.Length == 0 ? "" : "Fleet " + fleet;  
            Initialize(eventData, "Handicap Race Results for: " + eventData.NameContext, fleetName, "");

            List<string> headings = new List<string>(new string[] { "Place",
                                                                     "Code",
                                                                     "Name",
                                                                     "Details",
                                                                     "Finish Time",
                                                                     "Finish Place", 
                                                                     "Finish Elapsed",
                                                                     "Corrected Elapsed",
                                                                     "Corrected Place" });
            List<string> alignments = new List<string>(new string[] { "right",
                                                                      "left",
                                                                      "left",
                                                                      "left",
                                                                      "right",
                                                                      "right",
                                                                      "right",
                                                                      "right",
                                                                      "right" });

            // Training renames the two elapsed columns to lap times and inserts Laps before them,
            // giving Place, Code, Name, Details, Finish Time, Finish Place, Laps, Lap Time,
            // Corrected Lap Time, Corrected Place.
            if( eventData.Type == EventData.EventType.Training)
            {
                headings[6] = "Lap Time";
                headings[7] = "Corrected Lap Time";
                headings.Insert(6, "Laps");
                alignments.Insert(6, "right");

            }
            // Inserted at index 4, after Details, once the training changes are made; this matches
            // where ReportResults adds the offset cell, using the same test.
            if( eventData.StartAnalysisMode == EventData.StartMode.Free || eventData.NumStarts > 1)
            {
                headings.Insert(4, "Start Offset");
                alignments.Insert(4, "right");
            }

            // Make sure that nothing is selected - if so deselecting all
            // when we get the best tack later these will clear all the best tacks.
            _tdList.GotoLast();

            // If no fleets, then report a single course
            if( fleets.Length == 0)
            {
                DefineHeadings(headings, alignments);
                ReportResults("", eventData.DefaultCourse);
            }

            // Otherwise report each fleet
            else
            {
                for (int i = 0; i < fleets.Length; i++)
                {
                    string fleetName2 = fleets[i];
                    string[] course = eventData.GetCourse(fleetName2);

                    if (i > 0)
                    {
                        // For 2nd through last fleet, add a new subtable
                        AddNewTable("Fleet " + fleetName2, "");
                    }

                    // Define headings/alignments for the set (sub-table) of values. 
                    DefineHeadings(headings, alignments);

                    // Output the results for this fleet
                    ReportResults(fleets[i], course);
                }
            }
        }
        #endregion

        #region Privates

        private void ReportResults( string fleet, string[] course )
        {
            EventData eventData = _tdList.EventData;

            // Compute the placings for this fleet
            Placings placings = _tdList.GetPlacings(fleet);

            // Placings for the fleet are walked in StrictCorrectedRankings order; entries whose
            // track is missing or outside the fleet are skipped.
            foreach (PlaceRank pr in placings.StrictCorrectedRankings)
            {
                int index = pr.Index;
                TrackData td = _tdList[index];

                // If this track is not in the current fleet, continue
                if (td == null || !td.InFleet(eventData, fleet))
                {
                    continue;
                }
                List<string> aRow = new List<string>();

                aRow.Add(pr.QualifiedPlace.ToString());
                aRow.Add(pr.Result.Code.String());
                aRow.Add(td.Trackee.Name);
                aRow.Add(td.Trackee.Details);
                DateTime trackStart = td.StartUtc;

                double offset = 0;
                // The offset is the seconds from the event start to this track's start, so a boat
                // starting 90 s after the event start shows 90.
                if (_tdList.EventData.StartAnalysisMode == EventData.StartMode.Free || eventData.NumStarts > 1)
                {
                    TimeSpan startSpan = trackStart.Subtract(eventData.StartTime);
                    offset = startSpan.TotalSeconds;
                    aRow.Add(FormatTime((int)offset, true, true));
                }

                // Finish time, finish place and the elapsed or lap columns come from the
                // uncorrected source rank, while the last two columns come from the corrected
                // rank.
                PlaceRank sourceRank = pr.SourceRank;
                TimeSpan ts = sourceRank.FinishTime;

                // Clock time of the finish is the local time of day of the track start plus the
                // elapsed finish time; for example, 10:00:00 plus 1:15:30 gives 11:15:30, or 40530
                // s.
                aRow.Add(pr.Finished ? FormatTime((int)DateUtils.GetTimeOfDay(trackStart.ToLocalTime()).Add(ts).TotalSeconds, true, false) : "-");
                aRow.Add(sourceRank.Place.ToString());

                if (eventData.Type == EventData.EventType.Training)
                {
                    aRow.Add(pr.LapCount.ToString());
                    if (pr.Finished)
                    {
                        // Integer division of whole seconds by the lap count, floored at 1 lap, so
                        // 3600 s over 3 laps gives 1200 s; an unfinished boat with laps shows its
                        // source lap score instead.
                        aRow.Add(FormatTime((int)ts.TotalSeconds / Math.Max(1, pr.LapCount), true, false));
                    }
                    else if (pr.SourceRank.LapCount > 0)
                    {
                        aRow.Add(FormatTime((int)pr.SourceRank.LapScore, false, false));
                    }
                    else
                    {
                        aRow.Add("-");
                    }
                }
                else
                {
                    aRow.Add(pr.Finished ? FormatTime((int)ts.TotalSeconds, true, false) : "-");
                }

                // LapScore and LapPlace are the corrected values; an unfinished boat's score is
                // formatted with finished set to false.
                aRow.Add(FormatTime((int)pr.LapScore, pr.Finished, false));
                aRow.Add(pr.LapPlace.ToString());

                AddRow(aRow);
            }
        }
        #endregion
    }
}
