/*
 * Builds the lap report for training events. When fleets are in use there is one table per fleet,
 * and otherwise a single table for boats without a fleet. Each row gives a boat's place, status,
 * finish and lap time, followed by the duration of each lap. Lap k is taken to end at leg
 * course.Length * k. For every table, FindMaxLaps must run before LapTimes: it sizes the lap
 * columns and invalidates the placings that LapTimes then fetches through GetPlacings.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Writes one table per fleet of lap times, where a lap is one pass of the fleet's course. Only
    /// training events produce it.
    /// </summary>
    class ReportLapTimes : ReportWriter
    {
        TrackDataList _tdList;

        public ReportLapTimes(TrackDataList tdList, IReportFormatter formatter) : base("Lap Times", formatter)
        {
            _tdList = tdList;

            // Missing data or a non-training event returns before Initialize, leaving the report
            // without header or table.
            if (_tdList == null || _tdList.EventData == null || _tdList.EventData.Type != EventData.EventType.Training)
                return;

            EventData eventData = _tdList.EventData;
            string[] fleets = eventData.GetFleetsIfInUse();
            string firstFleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetLabel = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;
            
            Initialize(eventData, "Lap Times for: " + eventData.NameContext, fleetLabel, "Times in \"mm:ss\" for each lap.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Place", "Status", "Finish", "Lap Time" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "left", "right", "right"});

            // A free start or more than one start gives boats different start times, so a Start
            // Offset column is inserted before Finish.
            if (eventData.StartAnalysisMode == EventData.StartMode.Free || eventData.NumStarts > 1)
            {
                headings.Insert(4, "Start Offset");
                alignments.Insert(4, "right");
            }

            if (fleets.Length == 0)
            {
                // With fleets unused, firstFleet is empty, so FindMaxLaps counts boats whose Fleet
                // is the empty string.
                int lastLap = FindMaxLaps(firstFleet);

                for (int i = 0; i < lastLap; i++)
                {
                    headings.Add("Lap " + (i + 1).ToString());
                }

                DefineHeadings(headings, alignments);

                LapTimes(firstFleet, lastLap);
            }
            else
            {
                for (int i = 0; i < fleets.Length; i++)
                {
                    int lastLap = FindMaxLaps(fleets[i]);

                    List<string> thisHeadings = new List<string>(headings);

                    for (int j = 0; j < lastLap; j++)
                    {
                        thisHeadings.Add("Lap " + (j + 1).ToString());
                    }

                    if (i > 0)
                    {
                        AddNewTable("Fleet " + fleets[i], "");
                    }
                    DefineHeadings(thisHeadings, alignments);

                    LapTimes(fleets[i], lastLap);
                }
            }
        }

        /// <summary>
        /// Returns the most whole laps any boat in the fleet has completed, computed as (NextLeg -
        /// 2) / course.Length with integer division. For example, a three-leg course with NextLeg 9
        /// gives 7 / 3 = 2 laps, and a NextLeg of 2 or less counts as none.
        /// </summary>
        int FindMaxLaps(string fleet)
        {
            int maxLaps = 0;
            int maxLapsIndex = 0;

            for (int i = 0; i < _tdList.Count; i++)
            {
                if (_tdList[i].Trackee.Fleet == fleet)
                {
                    string[] course = _tdList.EventData.GetCourse(fleet);
                 
                    // An empty course would make the lap division divide by zero, so such a fleet
                    // contributes no laps.
                    if (course.Length > 0)
                    {
                        Track track = _tdList[i].CurrentTrack;
                        int laps = track.Legs.NextLeg > 2 ? (track.Legs.NextLeg - 2)/ course.Length : 0;
                        if (laps > maxLaps)
                        {
                            maxLaps = laps;
                            maxLapsIndex = i;
                        }
                    }
                }
            }

            // The track with the most laps is navigated to its last index. Placings are
            // invalidated whether or not any laps were found, so LapTimes recomputes them.
            if (maxLaps > 0)
            {
                Track track = _tdList[maxLapsIndex].CurrentTrack;
                track.Navigate(track.LastIndex);
            }

            _tdList.InvalidatePlacings();
            return maxLaps;
        }

        void LapTimes(string fleet, int maxLaps)
        {
            // Rows follow the fleet's rankings, and entries with no track data or outside the
            // fleet are skipped.
            Placings placings = _tdList.GetPlacings(fleet);
            EventData eventData = _tdList.EventData;

            foreach (PlaceRank r in placings.Rankings)
            {
                int index = r.Index;
                TrackData trackData = _tdList[index];

                if (trackData == null || !trackData.InFleet(eventData, fleet))
                    continue;

                List<string> row = new List<string>();

                row.Add(trackData.Trackee.Name);
                row.Add(trackData.Trackee.Details);
                row.Add(r.Place.ToString());
                row.Add(r.Result.Code.String());

                Track track = trackData.CurrentTrack;

                // A boat with no legs is dropped after its row was begun, so it gets no row at
                // all.
                if (track.Legs.Count == 0)
                    continue;

                DateTime startUTC = trackData.StartUtc;
                double startOffset = 0;

                if (_tdList.EventData.StartAnalysisMode == EventData.StartMode.Free || eventData.NumStarts > 1)
                {
                    // The offset is signed seconds from the event start to this boat's start; for
                    // example, a start 90 s after the event start gives 90.
                    TimeSpan offset = startUTC.Subtract(eventData.StartTime);
                    startOffset = offset.TotalSeconds;
                    row.Add(FormatTime((int)startOffset, true, true));
                }

                TimeSpan rTimeSpan = r.FinishTime;
                int rTime = (int)rTimeSpan.TotalSeconds;
                // A finish time of zero seconds is treated as no finish.
                row.Add(rTime != 0 ? FormatTime(rTime, true, false) : "-");

                // A zero raw score shows "-"; otherwise the lap score is shown, formatted
                // according to whether the boat finished.
                row.Add(r.RawScore == 0 ? "-" : FormatTime((int)r.LapScore, r.Finished, false));

                string[] course = eventData.GetCourse(fleet);

                // Each lap is measured from the previous lap's end, and the first lap from the
                // boat's own start.
                DateTime lapBeginUTC = startUTC;

                for (int i = 1; i <= maxLaps; i++)
                {
                    // Lap i ends at leg course.Length * i, so with three legs per lap, lap 2 ends
                    // at leg 6. That leg number grows with i while NextLeg is fixed, so once a lap
                    // is unreached every later lap is too.
                    int lapEndLeg = course.Length * i;

                    if (lapEndLeg >= track.Legs.NextLeg)
                    {
                        row.Add("-");
                    }
                    else
                    {
                        int lapEndIndex = track.Legs[lapEndLeg];

                        int deltaSec = (int)track[lapEndIndex].utc.Subtract(lapBeginUTC).TotalSeconds;
                        row.Add(FormatTime(deltaSec, true, false));
                        // Advancing the lap start keeps each cell a single lap's duration rather
                        // than a running total.
                        lapBeginUTC = track[lapEndIndex].utc;
                    }
                }
                AddRow(row);
            }
        }
    }
}
