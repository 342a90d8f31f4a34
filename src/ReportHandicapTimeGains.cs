/*
 * Builds a race report that compares each boat's handicap-corrected times with those of the boat
 * placed first on corrected time, both overall and leg by leg. The constructor checks that the
 * event is a race with a current track and writes the report header. It then defines the columns
 * for each fleet, or once for the default course when fleets are not in use, and calls
 * ReportTimes, which adds one row per boat. ReportTimes ranks boats with ComputeFinalPlacings. For
 * every leg the winner has completed, it applies each boat's CorrectedTime to that boat's leg
 * time, using the distance covered along the winner's track.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    class ReportHandicapTimeGains : ReportWriter
    {
        /// <summary>
        /// Tracks of every boat in the event, set in the constructor and read by ReportTimes to
        /// look up each ranked boat by tracker index.
        /// </summary>
        TrackDataList _tdList;

        public ReportHandicapTimeGains(TrackDataList tdList, IReportFormatter formatter) : base("Handicap Time Gains", formatter)
        {
            _tdList = tdList;

            // Without event data, a current track or a race event, the constructor returns before
            // Initialize, so the report gets no header and no table.
            if (_tdList == null || _tdList.EventData == null || _tdList.CurrentTrack == null || _tdList.EventType != EventData.EventType.Race)
                return;

            EventData eventData = _tdList.EventData;

            string[] fleets = eventData.GetFleetsIfInUse();
            string firstFleet = fleets.Length == 0 ? "" : fleets[0];
            // Only the first fleet is named here, because the header written by Initialize heads
            // the first table; later fleets are labelled through AddNewTable.
            string fleetLabel = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;

            Initialize(eventData, "Handicap Time Gains for: " + eventData.NameContext, fleetLabel, "Adjusted Time \"mm:ss\" gained or lost for each leg, as compared to the winning boat.");

            List<string> headings = new List<string>(new string[] { "Name", "Details", "Scratch Place", "Scratch Time", "Corrected Place", "Corrected Time", "Diff" });
            List<string> alignments = new List<string>(new string[] { "left", "left", "right", "right", "right", "right", "right" });

            if (fleets.Length == 0)            {
                // A course of n marks yields n + 1 leg columns because the loop runs to Length
                // inclusive; for example, three marks give Leg 1 to Leg 4.
                for (int i = 0; i <= eventData.DefaultCourse.Length; i++)
                {
                    headings.Add("Leg " + (i + 1).ToString());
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

                    // Each fleet starts from a fresh copy of the fixed headings, so one fleet's
                    // leg columns do not pile onto the next fleet's.
                    List<string> thisHeadings = new List<string>(headings);
                    for (int j = 0; j <= course.Length; j++)
                    {
                        thisHeadings.Add("Leg " + (j + 1).ToString());
                    }

                    // The first fleet writes into the table opened by Initialize, and each later
                    // fleet opens its own table before its headings are defined.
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
            List<PlaceRank> scratchResults, correctedResults;
            ComputeFinalPlacings(_tdList, fleet, out scratchResults, out correctedResults);

            // With no corrected results there is no reference boat, so no rows are written.
            if (correctedResults.Count == 0)
                return;

            int firstPlaceIndex = correctedResults[0].Index;
            TrackData firstPlaceFinisher = _tdList[firstPlaceIndex];
            Track firstPlaceTrack = firstPlaceFinisher.CurrentTrack;

            // The winner's corrected score serves as the baseline for the Diff column and is cast
            // to int and formatted as seconds.
            double winningCorrectedTime = correctedResults[0].Score;

            // Rows follow corrected order, and boats outside the fleet or with no recorded legs
            // are skipped without a row.
            for (int p = 0; p < correctedResults.Count; p++)
            {
                int trackerIndex = correctedResults[p].Index;
                TrackData trackData = _tdList[trackerIndex];
                if (!trackData.InFleet(_tdList.EventData, fleet))
                    continue;

                Track track = trackData.CurrentTrack;
                if (track.Legs.Count == 0)
                    continue;

                DateTime startTimeThisTrack = trackData.StartUtc;

                List<string> row = new List<string>();

                row.Add(trackData.Trackee.Name);
                row.Add(trackData.Trackee.Details);

                // Scratch place is looked up by tracker index because the scratch list is ordered
                // differently from the corrected list being walked.
                PlaceRank scratchPlaceRank = Placings.FindPlace<PlaceRank>(trackerIndex, scratchResults);

                // Scratch place
                row.Add(scratchPlaceRank.Place.ToString());

                // Scratch time
                row.Add(ReportWriter.FormatTime((int)scratchPlaceRank.FinishTime.TotalSeconds, scratchPlaceRank.Finished, false));

                PlaceRank correctedPlaceRank = correctedResults[p];

                // Corrected place
                row.Add(correctedPlaceRank.Place.ToString());

                // Corrected time
                row.Add(ReportWriter.FormatTime((int)correctedPlaceRank.Score, correctedPlaceRank.Finished, false));

                // The winner's diff is written as zero. For any other boat it is corrected score
                // minus the winner's; for example, 3725 - 3600 gives 125 seconds, formatted with a
                // sign.
                if (p == 0)
                    row.Add(ReportWriter.FormatTime(0, true, false));
                else
                    row.Add(ReportWriter.FormatTime((int)(correctedPlaceRank.Score - winningCorrectedTime), true, true));

                // Leg columns stop at whichever is smaller: the boat's recorded leg count or the
                // course length plus one.
                for (int legNumber = 1; legNumber <= track.Legs.Count && legNumber <= (1 + course.Length); legNumber++)
                {
                    // A leg is compared only when the winner has completed it, which this code
                    // reads as NextLeg being greater than the leg number; otherwise no cell is
                    // added for that leg.
                    if (firstPlaceTrack.Legs.NextLeg > legNumber)
                    {
                        DateTime firstPlaceStartTime = firstPlaceFinisher.StartUtc;
                        // Leg 1 is timed from the winner's start, and later legs from the track
                        // point that closed the previous leg, found through Legs.
                        DateTime firstPlaceLegStartTime = legNumber == 1 ? firstPlaceStartTime : firstPlaceTrack[firstPlaceTrack.Legs[legNumber - 1]].utc;
                        DateTime firstPlaceLegEndTime = firstPlaceTrack[firstPlaceTrack.Legs[legNumber]].utc;

                        TimeSpan firstPlaceLegTime = firstPlaceLegEndTime.Subtract(firstPlaceLegStartTime);

                        double legStartDistanceToFinish = _tdList.EventData.DistanceToFinishFromEndOfLeg(legNumber - 1, firstPlaceTrack);
                        double legEndDistanceToFinish = _tdList.EventData.DistanceToFinishFromEndOfLeg(legNumber, firstPlaceTrack);
                        // Distance made is the drop in distance to finish along the winner's
                        // track; for example, 5.0 at the leg start and 3.2 at its end give 1.8.
                        // The same distance feeds every boat's correction for this leg.
                        double distanceMade = legStartDistanceToFinish - legEndDistanceToFinish;

                        TimeSpan firstPlaceCorrectedTime = firstPlaceFinisher.Trackee.CorrectedTime(_tdList.EventData, firstPlaceLegTime, distanceMade);

                        // The boat has at least begun this leg; if it has not, no cell is added
                        // for it.
                        if (track.Legs.NextLeg > legNumber - 1)
                        {
                            DateTime legStartTime = (legNumber == 1) ? startTimeThisTrack : track[track.Legs[legNumber - 1]].utc;

                            if (track.Legs.NextLeg > legNumber)
                            {
                                DateTime legEndTime = track[track.Legs[legNumber]].utc;
                                TimeSpan correctedLegTime = trackData.Trackee.CorrectedTime(_tdList.EventData, legEndTime.Subtract(legStartTime), distanceMade);

                                row.Add(ReportWriter.FormatTime((int)(correctedLegTime - firstPlaceCorrectedTime).TotalSeconds, true, true));
                            }
                            else
                            {
                                TimeSpan timeBeforeLeg = legStartTime.Subtract(startTimeThisTrack);
                                // For a leg in progress, the predicted end time minus the time
                                // already spent before the leg gives an estimated leg duration;
                                // for example, a predicted 1900 s with the leg begun at 1200 s
                                // gives 700 s.
                                TimeSpan estimatedFinishTimeMade = trackData.PredictedLegEndTime(_tdList.EventData, legNumber) - timeBeforeLeg;
                                TimeSpan estimatedCorrectedTime = trackData.Trackee.CorrectedTime(_tdList.EventData, estimatedFinishTimeMade, distanceMade);

                                // Passing false as the finished flag formats the gap as an
                                // unfinished, estimated time rather than a measured one.
                                row.Add(ReportWriter.FormatTime((int)(estimatedCorrectedTime - firstPlaceCorrectedTime).TotalSeconds, false, true));
                            }
                        }
                    }
                }
                AddRow(row);
            }
        }
    }
}
