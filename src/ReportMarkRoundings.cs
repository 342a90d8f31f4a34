/*
 * Builds a table of how many times each boat passed each course mark in a race event. The
 * constructor makes the track whose last sample is latest the current one and moves it to its end.
 * It then initializes the report and defines the headings: name, details, finish time, then one
 * column per mark. With no fleets it writes one table for the default course; otherwise it writes
 * one table per fleet. ReportRoundings adds rows through the inherited AddRow, under the headings
 * defined just before it.
 */
using System;
using System.Collections.Generic;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Report which shows the number of times each boat roundes each mark for a race
    /// </summary>
    class ReportMarkRoundings : ReportWriter
    {
        /// <summary>
        /// List of tracks for the race
        /// </summary>
        private SelnoRa.Model.TrackDataList _tdList;

        /// <summary>
        /// Constructor for report
        /// </summary>
        /// <param name="tdList">List of tracks. Should be all for the race.</param>
        /// <param name="formatter">Formatter which builds the report output</param>
        public ReportMarkRoundings(SelnoRa.Model.TrackDataList tdList, IReportFormatter formatter)
            : base("Mark Roundings", formatter)
        {
            _tdList = tdList;

            // If the list is null, has no event data, is not a race event or is empty, the
            // constructor only stores the list and writes no table.
            if (_tdList != null && _tdList.EventData != null && _tdList.IsRaceEvent && _tdList.Count > 0)
            {
                Model.EventData eventData = _tdList.EventData;

                // find track with the latest last sample
                DateTime latest = _tdList[0].CurrentTrack.LastRecord.utc;
                // The comparison is strict, so ties keep the earlier track. For last samples
                // 10:00, 10:05 and 10:05, index 1 is chosen.
                int latestIndex = 0;
                for (int i = 1; i < _tdList.Count; i++)
                {
                    DateTime lastUtc = _tdList[i].CurrentTrack.LastRecord.utc;
                    if (lastUtc > latest)
                    {
                        latestIndex = i;
                        latest = lastUtc;
                    }
                }
                _tdList.CurrentIndex = latestIndex;

                // Go whole race
                _tdList.CurrentTrack.Navigate(_tdList.CurrentTrack.LastIndex);

                string[] fleets = tdList.EventData.GetFleetsIfInUse();
                // With no fleets in use, the table description is empty and ReportRoundings is
                // passed an empty fleet name.
                string firstFleet = fleets.Length == 0 ? "" : fleets[0];
                string tableDesc = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;

                Initialize(eventData, "Mark Roundings for: " + eventData.NameContext,
                    tableDesc,
                    "Number of times each boat rounds each mark of the course");

                List<string> headings = new List<string> { "Name", "Details", "Finish Time" };
                List<string> aligns = new List<string> { "left", "left", "right" };

                _tdList.GotoLast();

                if (fleets.Length == 0)
                {
                    foreach (string markName in eventData.DefaultCourse)
                        headings.Add(markName);
                    DefineHeadings(headings, aligns);
                    ReportRoundings(firstFleet, eventData.DefaultCourse);

                }
                else
                {
                    for (int i = 0; i < fleets.Length; i++)
                    {
                        string[] course = eventData.GetCourse(fleets[i]);

                        // Each fleet gets its own copy of the base headings, so mark columns from
                        // earlier fleets do not build up.
                        List<string> fleetHeadings = new List<string>(headings);
                        foreach (string markName in course)
                            fleetHeadings.Add(markName);
                        // The first fleet uses the table opened by Initialize, whose description
                        // names that fleet. Each later fleet starts a new table.
                        if (i > 0)
                            AddNewTable("Fleet " + fleets[i], "");
                        DefineHeadings(fleetHeadings, aligns);
                        ReportRoundings(fleets[i], course);
                    }
                }
            }
        }

        private void ReportRoundings(string fleet, string[] course)
        {
            Model.EventData eventData = _tdList.EventData;

            // A course of three marks gives a finish leg of 4. The finish time is filled in only
            // when the track's next leg is above 4.
            int finishLeg = course.Length + 1;
            Model.Placings placings = _tdList.GetPlacings(fleet);
            // Rows follow the order of the fleet's placings. Each rank's Index selects a track in
            // the list, and null tracks or tracks outside the fleet are skipped.
            foreach (Model.PlaceRank rank in placings.Rankings)
            {
                int index = rank.Index;
                Model.TrackData trackData = _tdList[index];
                if (trackData != null && trackData.InFleet(_tdList.EventData, fleet))
                {

                    List<string> row = new List<string>();

                    row.Add(trackData.Trackee.Name);
                    row.Add(trackData.Trackee.Details);
                    Model.Track track = trackData.CurrentTrack;
                    if (track.Legs.NextLeg > finishLeg)
                    {
                        // The finish time is cut to whole seconds. Zero or negative values give a
                        // blank cell.
                        int seconds = (int)trackData.FinishTime.TotalSeconds;
                        if (seconds > 0)
                            row.Add(FormatTime(seconds, true, false));
                        else
                            row.Add("");
                    }
                    else
                        row.Add("");

                    // go through each mark
                    foreach (string markName in course)
                    {
                        int count = 0;
                        // Because of the i + 2 bound, the last two leg entries are never mapped to
                        // a mark. With five entries, i runs from 0 to 2. The scan also stops early
                        // at a leg whose next entry equals the track's last index.
                        for (int i = 0; i + 2 < track.Legs.Count; i++)
                        {
                            if (track.Legs[i + 1] == track.LastIndex)
                                break;

                            // Each leg is mapped to a mark, and a leg counts for this column only
                            // when the mark's name matches exactly.
                            Model.CourseMark mark = eventData.GetMarkByLeg(fleet, track, i);
                            if (mark != null && mark.Name == markName)
                                count++;
                        }
                        row.Add(count.ToString());
                    }

                    AddRow(row);
                }
            }
        }
    }
}
