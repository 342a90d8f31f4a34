/*
 * Builds the race leg-time report. There is one table per fleet, or one for the default course
 * when fleets are not in use, and each row holds a boat's place, optional start offset, finish
 * time and the duration of each leg. ReportTimes walks boats in SortedFinishTimes order. A
 * completed leg is timed from the boat's recorded leg points, a leg in progress is estimated
 * through PredictedLegEndTime, and a leg not yet begun is left empty.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    class ReportLegTimes : ReportWriter
    {
        TrackDataList _tdList;

        public ReportLegTimes(TrackDataList tdList, IReportFormatter formatter) : base("Leg Times", formatter)
        {
            _tdList = tdList;

            // Missing data or a non-race event returns before Initialize, leaving the report
            // empty.
            if (_tdList == null || _tdList.EventData == null || _tdList.IsRaceEvent == false)
                return;

            EventData eventData = _tdList.EventData;
            string[] fleets = eventData.GetFleetsIfInUse();
            string firstFleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetLabel = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;
            
            Initialize(eventData, "Leg Times for: " + eventData.NameContext, fleetLabel, "Times in \"mm:ss\" for each leg.  Times in () are estimated.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Place", "Time" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "right" });

            // A free start or several starts give boats different start times, so a Start Offset
            // column is inserted before Time.
            if (eventData.StartAnalysisMode == EventData.StartMode.Free || eventData.NumStarts > 1)
            {
                headings.Insert(3, "Start Offset");
                alignments.Insert(3, "right");
            }

            if (fleets.Length == 0)
            {
                string[] course = eventData.DefaultCourse;

                // A course of n marks yields n + 1 leg columns; for example, three marks give Leg
                // 1 to Leg 4.
                for (int i = 0; i <= course.Length; i++)
                {
                    headings.Add("Leg " + (i + 1).ToString());
                }

                DefineHeadings(headings, alignments);

                ReportTimes(firstFleet, course);

            }
            else
            {
                for (int i = 0; i < fleets.Length; i++)
                {
                    string[] course = eventData.GetCourse(fleets[i]);

                    List<string> thisHeadings = new List<string>(headings);
                    for (int j = 0; j <= course.Length; j++)
                    {
                        thisHeadings.Add("Leg " + (j + 1).ToString());
                    }

                    if (i > 0)
                    {
                        AddNewTable("Fleet " + fleets[i], "");
                    }

                    DefineHeadings(thisHeadings, alignments);

                    ReportTimes(fleets[i], course);
                }
            }
        }

        void ReportTimes(string fleet, string[] course)
        {
            List<PlaceRank> order = SortedFinishTimes(_tdList, fleet);

            foreach (PlaceRank r in order)
            {

                TrackData trackData = _tdList[r.Index];

                List<string> row = new List<string>();

                row.Add(trackData.Trackee.Name);
                row.Add(trackData.Trackee.Details);
                row.Add(r.Place.ToString());

                Track track = trackData.CurrentTrack;

                // A boat with no legs is skipped after its row was begun, so no row is added for
                // it.
                if (track.Legs.Count == 0)
                    continue;

                DateTime startUTC = trackData.StartUtc;

                // The start offset is signed seconds from the event start to this boat's start.
                if (_tdList.EventData.StartAnalysisMode == EventData.StartMode.Free || _tdList.EventData.NumStarts > 1)
                    row.Add(FormatTime((int)startUTC.Subtract(_tdList.EventData.StartTime).TotalSeconds,true, true));

                row.Add(FormatTime((int)r.FinishTime.TotalSeconds, r.Finished, false));

                // Leg columns stop at whichever is smaller: the boat's recorded leg count or the
                // course length plus one.
                for (int i = 1; i <= track.Legs.Count && i <= (course.Length + 1); i++)
                {
                    // Leg i counts as begun when NextLeg > i - 1 and as completed when NextLeg >
                    // i. A leg not yet begun gets an empty cell, which keeps later columns
                    // aligned.
                    if (track.Legs.NextLeg > i - 1)
                    {
                        // Leg 1 begins at the boat's own start, and each later leg at the track
                        // point recorded for the end of the previous leg.
                        DateTime beginTime = i == 1 ? startUTC : track[track.Legs[i - 1]].utc;

                        if (track.Legs.NextLeg > i)
                        {
                            DateTime endTime = track[track.Legs[i]].utc;

                            TimeSpan span = endTime.Subtract(beginTime);
                            int sec = (int)span.TotalSeconds;

                            row.Add(FormatTime(sec,true,false));
                        }
                        else
                        {

                            // Subtracting the time spent before this leg from the predicted end
                            // time leaves the predicted duration of the leg itself; for example, a
                            // leg begun at 1200 s with a predicted end of 1900 s shows 700 s.
                            TimeSpan timeBeforeLeg = beginTime.Subtract(startUTC);
                            int estimatedSeconds = (int)(trackData.PredictedLegEndTime(_tdList.EventData, i) - timeBeforeLeg).TotalSeconds;
                            // The false finished flag formats this cell as unfinished, which is
                            // the estimated case the header note describes.
                            row.Add(FormatTime(estimatedSeconds, false, false));
                        }
                    }
                    else
                        row.Add("");
                }
                AddRow(row);
            }
        }
    }
}
