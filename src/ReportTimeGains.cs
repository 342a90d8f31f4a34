/*
 * Builds the race time-gains report. For each fleet, or once with the default course when fleets
 * are not in use, it lists each boat's place, finish time and time behind the first boat, then its
 * time behind that same boat on each leg. ReportTimes takes the order from SortedFinishTimes and
 * uses its first entry as the reference boat throughout. It compares leg scores from
 * IncrementalLegTimes, looking up both boats by tracker index.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    class ReportTimeGains : ReportWriter
    {
        TrackDataList _tdList;

        public ReportTimeGains(TrackDataList tdList, IReportFormatter formatter) : base("Time Gains", formatter)
        {
            _tdList = tdList;

            // Missing data, no current track or a non-race event returns before Initialize,
            // leaving the report empty.
            if (_tdList == null || _tdList.EventData == null || _tdList.CurrentTrack == null || _tdList.IsRaceEvent == false)
                return;

            EventData eventData = _tdList.EventData;
            string[] fleets = eventData.GetFleetsIfInUse();
            string firstFleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetLabel = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;
            
            Initialize(eventData, "Time Gains for: " + eventData.NameContext, fleetLabel, "Time \"mm:ss\" gained or lost for each leg, as compared to the winning boat.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Place", "Time", "Time Diff" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "right", "right" });

            if (fleets.Length == 0)
            {
                // Numbering starts at 1 here but still gives course length plus one columns; for
                // example, three marks give Leg 1 to Leg 4.
                for (int i = 1; i <= eventData.DefaultCourse.Length + 1; i++)
                {
                    headings.Add("Leg " + i.ToString());
                    alignments.Add("right");
                }

                DefineHeadings(headings, alignments);

                ReportTimes("", eventData.DefaultCourse);
            }
            else
            {

                for (int i = 0; i < fleets.Length; i++)
                {
                    string[] course = eventData.GetCourse(fleets[i]);

                    List<string> thisHeadings = new List<string>(headings);
                    for (int j = 0; j <= course.Length; j++)
                    {
                        thisHeadings.Add("Leg " + (j+1).ToString());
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

            // With no ranked boats there is no reference boat, so nothing is written.
            if (order.Count == 0)
                return;

            int place = 0;
            // The first boat in order is the reference both for the overall diff and for every
            // leg.
            int firstPlaceIndex = order[0].Index;

            EventData eventData = _tdList.EventData;

            foreach (PlaceRank r in order)
            {
                place++;
                int index = r.Index;
                TrackData trackData = _tdList[index];

                if (trackData == null || !trackData.InFleet(eventData, fleet))
                    continue;

                List<string> row = new List<string>();

                row.Add(trackData.Trackee.Name);
                row.Add(trackData.Trackee.Details);
                row.Add(place.ToString());
                row.Add(FormatTime((int)r.FinishTime.TotalSeconds, r.Finished, false));

                double firstPlacedScore = order[0].Score;
                // The overall diff in seconds is this boat's score minus the first boat's; for
                // example, 3660 - 3600 gives 60, and the first boat itself gets 0.
                int diffSeconds = (int)(r.Score - firstPlacedScore);
                string timeDiff = FormatTime(diffSeconds, r.Finished, true);
                row.Add(timeDiff);

                Track track = trackData.CurrentTrack;
                // Leg columns stop at whichever is smaller: the boat's recorded leg count or the
                // course length plus one.
                for (int i = 1; i <= track.Legs.Count && i <= (course.Length + 1); i++)
                {
                    // The leg ranking is rebuilt inside the loop for every boat and leg.
                    IList<PlaceRank> legRanking = IncrementalLegTimes(_tdList, fleet, i);
                    if (legRanking.Count > 0)
                    {
                        PlaceRank firstInLeg = Placings.FindPlace<PlaceRank>(firstPlaceIndex, legRanking);
                        PlaceRank legPlaceRank = Placings.FindPlace<PlaceRank>(index, legRanking);
                        // A boat missing from this leg's ranking, or a leg that the first-placed
                        // boat has not reached, gets an empty cell, which keeps the leg columns
                        // aligned.
                        if (legPlaceRank != null && firstInLeg != null)
                        {
                            // firstPlacedScore is reused for the reference boat's score on this
                            // leg; for example, 655 against 610 gives a 45-second loss on that
                            // leg.
                            firstPlacedScore = firstInLeg.Score;
                            diffSeconds = (int)(legPlaceRank.Score - firstPlacedScore);
                            timeDiff = FormatTime(diffSeconds, legPlaceRank.Finished, true);
                            row.Add(timeDiff);
                        }
                        else
                            row.Add("");
                    }
                    else
                        row.Add("");
                }
                AddRow(row);
            }            
        }
    }
}
