/*
 * Builds the race report of places gained or lost. For each fleet, or once for the default course,
 * it lists each boat's final place, its place 30 seconds after its fleet's start, and then its
 * change in place over each leg. ReportGains ranks boats three ways: by SortedFinishTimes, by
 * ComputePlacesAtOffset at the 30-second mark, and by CumalativeLegTimes after each leg. It
 * matches a boat across these rankings by tracker index through Placings.FindPlace.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    class ReportPositionGains : ReportWriter
    {
        TrackDataList _tdList;

        public ReportPositionGains(TrackDataList tdList, IReportFormatter formatter)
            : base("Position Gains", formatter)
        {
            _tdList = tdList;

            // Missing data, no current track or a non-race event returns before Initialize,
            // leaving the report empty.
            if (_tdList == null || _tdList.EventData == null || _tdList.CurrentTrack == null || _tdList.IsRaceEvent == false)
                return;

            EventData eventData = _tdList.EventData;
            string[] fleets  = eventData.GetFleetsIfInUse();
            string firstFleet = fleets.Length == 0 ? "" : fleets[0];
            string fleetLabel = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;

            Initialize(eventData, "Position Gains for: " + eventData.NameContext, fleetLabel, "Places gained or lost for each leg.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Place", "At 30 sec" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "right" });

            if (fleets.Length == 0)
            {
                // A course of n marks yields n + 1 leg columns.
                for (int i = 0; i <= eventData.DefaultCourse.Length; i++)
                {
                    headings.Add("Leg " + (i + 1).ToString());
                }

                DefineHeadings(headings, alignments);

                ReportGains("", eventData.DefaultCourse);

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

                    ReportGains(fleets[i], course);
                }
            }
        }

        void ReportGains(string fleet, string[] course)
        {
            EventData eventData = _tdList.EventData;
            List<PlaceRank> order = SortedFinishTimes(_tdList, fleet);
            DateTime start = eventData.GetStartTime(fleet);
            // Places 30 seconds after the fleet's start are the baseline that the first leg's gain
            // is measured from.
            IList<PlaceRank> placesAt30Sec = ComputePlacesAtOffset(_tdList, fleet, DateUtils.AddTimeSpan(start, TimeSpan.FromSeconds(30)), false);

            int place = 0;

            foreach (PlaceRank r in order)
            {
                // The place counter is incremented before the fleet check, so it counts every
                // entry of order, skipped ones included.
                place++;
                int index = r.Index;
                TrackData trackData = _tdList[index];

                if (!trackData.InFleet(eventData, fleet))
                    continue;

                List<string> row = new List<string>();

                row.Add(trackData.Trackee.Name);
                row.Add(trackData.Trackee.Details);
                row.Add(place.ToString());
                PlaceRank placeRankAt30Sec = Placings.FindPlace<PlaceRank>(index, placesAt30Sec);
                row.Add(placeRankAt30Sec.Place.ToString());

                Track track = trackData.CurrentTrack;
                PlaceRank lastLocalRank = placeRankAt30Sec;

                // The leg ranking is rebuilt for every boat and leg inside this loop, and the
                // columns are bounded by the boat's leg count and the course length plus one.
                for (int i = 1; i <= track.Legs.Count && i <= 1 + course.Length; i++)
                {
                    IList<PlaceRank> legRanking = CumalativeLegTimes(_tdList, fleet, i);
                    PlaceRank legRank = Placings.FindPlace<PlaceRank>(index, legRanking);

                    // A boat absent from a leg's ranking shows "-". lastLocalRank is left
                    // unchanged, so the next shown gain spans from the boat's last ranked place.
                    if (legRank == null)
                    {
                        row.Add("-");
                    }
                    else
                    {
                        // The gain is the new place minus the previous place; for example, 5th at
                        // 30 s and then 3rd after leg 1 gives -2. A positive number, shown with
                        // "+", means the boat fell back.
                        int legPositionGain = legRank.Place - lastLocalRank.Place;
                        row.Add(legPositionGain > 0 ? "+" + legPositionGain : legPositionGain.ToString());
                        lastLocalRank = legRank;
                    }
                }
                AddRow(row);
            }
        }
    }
}
