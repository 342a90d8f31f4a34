using System;
using System.Collections.Generic;
using SelnoRa.Framework;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Shows, for each boat in finish order, how far behind the best boat it was on each leg.
    /// </summary>
    class ReportRelativeLegTimes : ReportWriter
    {
        TrackDataList _tdList = null;

        #region Constructors

        public ReportRelativeLegTimes( TrackDataList tdList,
                                       IReportFormatter formatter) : base("Relative Leg Times", formatter)
        {
            _tdList = tdList;

            // Only plain race events are reported; other types leave the report with no table.
            if (_tdList == null || _tdList.EventData == null || (_tdList.EventType != EventData.EventType.Race))
            {
                return;
            }
            EventData eventData = _tdList.EventData;

            // Choose a fleet
            string[] fleets = eventData.GetFleetsIfInUse();
            string fleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetName = fleet.Length == 0 ? "" : "Fleet " + fleet;

            Initialize(eventData, "Relative Leg Times for: " + eventData.NameContext, fleetName, "Times in \"mm:ss\" relative to the best performing boat for each leg.  Times in () are estimated.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Place", "Time" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "right" });

            if (fleets.Length == 0)
            {
                // No fleets - report a single course
                for (int i = 0; i <= eventData.DefaultCourse.Length; i++)
                {
                    headings.Add("Leg " + (i + 1).ToString());
                }

                // Define headings/alignments for the set (sub-table) of values. 
                DefineHeadings(headings, alignments);

                // Output the results for this fleet
                ReportTimes("", eventData.DefaultCourse);
            }
            else
            {
                // Fleets - report a course for each fleet
                for (int i = 0; i < fleets.Length; i++)
                {
                    string[] course = eventData.GetCourse(fleets[i]);

                    // Add the leg headings
                    List<string> h = new List<string>(headings);
                    for (int j = 0; j <= course.Length; j++)
                    {
                        h.Add("Leg " + (j + 1).ToString());
                    }

                    if (i > 0)
                    {
                        // For 2nd through last fleet, add a new subtable
                        AddNewTable("Fleet " + fleets[i], "");
                    }

                    // Define headings/alignments for the set (sub-table) of values. 
                    DefineHeadings(h, alignments);

                    // Output the results for this fleet
                    ReportTimes(fleets[i], course);
                }
            }

        }
        #endregion

        #region Privates

        private void ReportTimes(string fleet, string[] course ) 
        {
            // Place counts every entry in finish order, including skipped tracks from other
            // fleets.
            List<PlaceRank> prList = SortedFinishTimes( _tdList, fleet);

            // Iterate through the list in finish time order
            int place = 0;
            foreach (PlaceRank pr in prList)
            {
                place++;

                int index = pr.Index;
                TrackData td = _tdList[index];

                // If this track is not in the current fleet, continue
                if (td == null || !td.InFleet(_tdList.EventData, fleet))
                {
                    continue;
                }

                // Set up leading columns - name, details place, finish
                List<string> aRow = new List<string>();

                aRow.Add(td.Trackee.Name);
                aRow.Add(td.Trackee.Details);
                aRow.Add(place.ToString());
                aRow.Add(FormatTime((int)pr.FinishTime.TotalSeconds, pr.Finished, false));

                // Iterate through the legs

                Track track = td.CurrentTrack;
                // Columns stop at whichever is fewer, the track's legs or the course's legs plus
                // one, so a row can be shorter than its headings.
                for (int leg = 1; leg <= track.Legs.Count && leg <= course.Length + 1; leg++)
                {
                    // Fetched again for every boat and leg; the list is assumed sorted best first,
                    // so entry 0 is the leg leader.
                    List<PlaceRank> prListLeg = IncrementalLegTimes(_tdList, fleet, leg);

                    // Find this boat's time
                    if (prListLeg.Count > 0)
                    {
                        double bestScore = prListLeg[0].Score;

                        PlaceRank prLeg = Placings.FindPlace<PlaceRank>(index, prListLeg); 
                        if( prLeg != null)
                        {
                            // Seconds behind the leg leader, e.g. 1830 - 1710 = 120 gives 2:00.
                            int legTime = (int)(prLeg.Score - bestScore);

                            aRow.Add(FormatTime(legTime, prLeg.Finished, false));
                        }
                        else
                        {
                            // DNS - column should be blank
                            aRow.Add("-");
                        }
                    }
                    else
                    {
                        // This shouldn't happen, but we're being paranoid.
                        aRow.Add("-");
                    }
                }

                AddRow(aRow);
            }
        }

        #endregion
    }
}
