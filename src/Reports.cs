/*
 * Turns tracked race data into tabular reports and renders those tables as text. ReportWriter is
 * the base for report classes: it holds an IReportFormatter and forwards table-building calls to
 * it, and it supplies helpers that rank the boats of a fleet by finish, leg or handicap time as
 * PlaceRank lists. ReportRaceResults fills one results table per fleet through those forwarders.
 * ReportFactory maps report names to report classes and gates the non-rally reports on
 * Register.AppCode. CloudReportFormatter collects the tables in memory and emits them as CSV or
 * JSON. A report must call Initialize on its formatter before DefineHeadings and AddRow, because
 * rows go into the table Initialize creates.
 */
using System;
using System.Collections.Generic; 

using SelnoRa.Framework;
using SelnoRa.Framework.Json;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Base for reports: derived classes compute rankings with the protected helpers and build
    /// their output with Initialize, DefineHeadings, AddNewTable or AddSimilarTable and AddRow, all
    /// of which pass straight to the formatter given at construction.
    /// </summary>
    public class ReportWriter
    {
        /// <summary>
        /// Ready starts true here; derived classes can change it through its protected setter.
        /// </summary>
        public ReportWriter(string reportName, IReportFormatter formatter)
        {
            Name = reportName;
            Ready = true;
            _formatter = formatter;
        }

      public string Name { get; private set; }
      public bool Ready { get; protected set; }
      /// <summary>
      /// Read-only view of the formatter the forwarding methods write into; it is set once, by the
      /// constructor.
      /// </summary>
      public IReportFormatter Formatter { get { return _formatter; } }

      private IReportFormatter _formatter;

      /// <summary>
      /// Formats a signed count of seconds as mm:ss, or as h:mm:ss from one hour up. A sign and
      /// parentheses can be added, for example 3725 gives "1:02:05", 125 gives "02:05", -125 gives
      /// "-02:05", and 125 with showPlus gives "+02:05".
      /// </summary>
      protected static string FormatTime(int elapsedSecArg, 
                bool isComplete = true, 
                bool showPlus = false)
      {
          // Only values from -1800000 through 1799999 are formatted; anything outside shows as
          // "-". This also keeps int.MinValue away from Math.Abs, which would throw on it.
          if (elapsedSecArg >= 1800000 ||
                elapsedSecArg < -1800000)
              return "-";
          // The parts are taken from the absolute value, and the sign is added back afterwards.
          // For 3725: hours = 1, minutes = (3725 - 3600) / 60 = 2, seconds = 3725 - 3720 = 5.
          int elapsedSec = Math.Abs(elapsedSecArg);
          int hours = elapsedSec / 3600;
          int minutes = (elapsedSec - hours * 3600) / 60;
          int seconds = (elapsedSec - (hours * 3600 + minutes * 60));
          string elapsedTimeString;
          // Under an hour, the hours field is dropped and minutes get two digits; from one hour
          // up, hours have no padding and minutes and seconds get two digits.
          if ( hours == 0L ) elapsedTimeString = string.Format ( "{0:d2}:{1:d2}" , minutes , seconds );
          else elapsedTimeString = string.Format ( "{0}:{1:d2}:{2:d2}" , hours , minutes , seconds );
          // A minus sign always shows for negative input, but a plus sign shows only when showPlus
          // is set and the value is above zero, so zero never gets a sign.
          if (elapsedSecArg < 0)
              elapsedTimeString = "-" + elapsedTimeString;
          else if (showPlus && elapsedSecArg > 0)
              elapsedTimeString = "+" + elapsedTimeString;
          // An incomplete time is wrapped in parentheses, for example (02:05). ReportRaceResults
          // uses this for lap times of boats that have not finished.
          if (!isComplete)
              elapsedTimeString = "(" + elapsedTimeString + ")";
          return elapsedTimeString;
      }

        // For charting results, need a list of placings at each course mark, that shows where the boat
        // would have been at a given time. This is used for charting the progress of the boat over the race,
        // for either scratch or corrected (e.g. handicap) placings. 
        // Returns a list of PlaceRanks in the descending order (smallest time first).
        protected IList<PlaceRank> ComputePlacesAtOffset(TrackDataList tdList, string fleet, 
            DateTime timeUtc, bool handicap)
        {
             // Set the arrival time at every mark for each boat, and at the finish, to the found positions
             Track track = tdList.CurrentTrack;
             // The current track is moved to timeUtc first, so the placings fetched next reflect
             // positions at that moment rather than at the track's previous position.
             track.GotoTime(timeUtc);

             // Get the placings (everybody's finish time in ranked in order)
             Placings placings = tdList.GetPlacings(fleet);

             // The handicap flag only picks which ranking of the same Placings is returned:
             // scratch Rankings or CorrectedRankings.
             if (!handicap)
                  return placings.Rankings; 
             else 
                  return placings.CorrectedRankings;
        }

        // For reports that require final (and actual) placings for each boat
        // For each boat, returns a corrected or not corrected time,
        // and a flag as to whether the given boat has finished or not. 
        // For boats that have not finished, a predicted finish time is returned
        // the scratch and corrected finish times.
        protected void ComputeFinalPlacings(
                TrackDataList tdList, string fleet,
                out List<PlaceRank> scratchRank, out List<PlaceRank> hcapRank)
        {
            // Both out lists are created empty here, so a fleet with no boats yields two empty
            // lists rather than nulls.
            scratchRank = new List<PlaceRank>();
            hcapRank = new List<PlaceRank>();

            // Get the finish that this fleet is sailing
            tdList.EventData.GetCourse(fleet);

            // Get the effective results (including predictions) for each competitor
            int tdIx;
            for (tdIx = 0; tdIx < tdList.Count; tdIx++)
            {
                TrackData td = tdList[tdIx];
                // Null entries and boats outside the fleet are skipped. Each PlaceRank keeps the
                // boat's index in tdList, not its position in this list.
                if (td == null || !( td.InFleet(tdList.EventData, fleet)))
                    continue;
                // Both ranks are computed at the track's last index, and the handicap rank is
                // derived from the scratch rank just computed. The two lists get one entry each
                // per boat, in the same order, until they are sorted.
                PlaceRank scratchPr = Placings.ComputePlaceRank(tdList.EventData, tdIx, td, td.CurrentTrack.LastIndex);
                scratchRank.Add(scratchPr);
                PlaceRank hcapPr = Placings.ComputeHandicapPlaceRank(scratchPr, tdList.EventData, td, td.CurrentTrack.LastIndex);
                hcapRank.Add(hcapPr);
            }

            // Training events rank by laps as well as time, so a boat with more laps can place
            // ahead of a faster boat with fewer.
            bool useLaps = tdList.EventData.Type == EventData.EventType.Training;

            // After the two lists are sorted independently, a boat's scratch and handicap entries
            // can sit at different positions; pair them by PlaceRank.Index, for example with
            // FindInfo.
            Placings.SortPlaceRanks(scratchRank, false, useLaps);
            Placings.SortPlaceRanks(hcapRank, false, useLaps);
        }

       protected List<PlaceRank> ComputeHandicapLegPlacings(
                TrackDataList tdList, string fleet, int legIx,
                List<PlaceRank> overallHcapRank)
        {
            // Builds a handicap ranking for one leg, visiting boats in the order of the supplied
            // overall handicap ranking. Its Index values point into tdList.
            List<PlaceRank> legHcapRank = new List<PlaceRank>();

            // Get the codes the starboard mark rounding between legs in this fleet, if any
            string[] markCodes = tdList.EventData.GetCourse(fleet);
            // With a course of 3 marks, lastRoundingLeg is 4. That is the leg index treated as the
            // finish, counting the start line as one leg.
            int lastRoundingLeg = markCodes.Length + 1;  // assume a line start

            for (int orIx = 0; orIx < overallHcapRank.Count; ++orIx)
            {
                PlaceRank overallPr = overallHcapRank[orIx];
                int tdIx = overallPr.Index;
                TrackData td = tdList[tdIx];
                Track track = td.CurrentTrack;
                // Boats whose track has no entry for legIx, because they have not reached that
                // leg, get no row. The returned list can therefore be shorter than
                // overallHcapRank.
                if (legIx >= track.Legs.Count) 
                    continue; // this boat did not rach the given leg
                bool isPredicted = legIx > lastRoundingLeg;
                // For legIx beyond lastRoundingLeg (for example leg 5 with 3 marks), the entry is
                // marked predicted and takes its time from the overall rank's source finish time.
                // Otherwise the time comes from the boat's predicted finish measured from the
                // track index stored for that leg.
                TimeSpan finishTime = isPredicted ? overallPr.SourceRank.FinishTime : td.PredictedFinishTime(track.Legs[legIx], tdList.EventData);

                // Compute corrected score for this leg. 
                // For some handicap types, we have to use the estimated distance remaining, eg GPH, YTF, PHAL
                double legHcapScore = finishTime.TotalSeconds;
                double hcapScore = legHcapScore;
                // Handicap modes that depend on distance get the estimated distance to the finish
                // passed into CorrectedTime. The other modes pass 0.0, so the corrected time
                // depends on elapsed time alone.
                if ( Trackee.HandicapUsesDistance(tdList.HandicapMode))
                {
                    double estimatedDistance = tdList.EventData.DistanceToFinishFromEndOfLeg(0, track);
                    TimeSpan legHcapTime = td.Trackee.CorrectedTime(tdList.EventData, finishTime, estimatedDistance);
                    hcapScore = legHcapTime.TotalSeconds;
                }
                else
                {
                    hcapScore = td.Trackee.CorrectedTime(tdList.EventData, finishTime, 0.0).TotalSeconds;
                }
                // The boat's result is attached without adjustments, so the leg ranking carries
                // the raw result.
                Result result = tdList.EventData.GetResult(td);
                legHcapRank.Add(new PlaceRank(tdIx, hcapScore, finishTime, isPredicted, result.WithoutAdjustments()));
            }
            // The list is sorted only by score, with laps not considered, whatever the event type.
            Placings.SortPlaceRanks(legHcapRank, false, false);
            return legHcapRank;
        }

        // For reports that require interim (but actual) placings for each boat
        // returns the time at which a given boat has last passed the finish mark. 
        protected List<PlaceRank> SortedFinishTimes(TrackDataList tdList, string fleet)
        {
            List<PlaceRank> finishRank = new List<PlaceRank>();

            // Without event data there is no course to measure against, so an empty list is
            // returned instead of ranking the boats.
            if (tdList.EventData == null)
                return finishRank;

            // Get the leg index of the finsih mark
            int lastRoundingLeg = tdList.EventData.GetCourse(fleet).Length + 1;

            // Get the effective results (including predictions) for each competitor
            int tdIx;

            for (tdIx = 0; tdIx < tdList.Count; tdIx++)
            {
               TrackData td = tdList[tdIx];
                if (td == null || !( td.InFleet(tdList.EventData, fleet)))
                    continue;
                Track track = td.CurrentTrack;

                // This calc is really for after the finish, but if boat is going to finish, this is approximate
                PlaceRank finishPr = Placings.ComputePlaceRank(tdList.EventData, tdIx, td, track.LastIndex);

                // Filter out boats that are very close to the end of a leg, as they'll most likely be jittery back and forth
                if (track.Legs.NextLeg <= lastRoundingLeg)
                {
                    // The finish is taken as leg GetCourse(fleet).Length + 1; with 2 marks that is
                    // leg 3. A boat whose next leg is at or before it has not passed the finish,
                    // so its finish time is replaced by the predicted end time of that leg.
                    TimeSpan legFinishTime = td.PredictedLegEndTime(tdList.EventData, lastRoundingLeg);
                    // Only the time is replaced. Score, result and lap count come from the
                    // computed rank, and the entry is marked as not completed (false).
                    finishPr = new PlaceRank(tdIx, finishPr.Score, legFinishTime, false, finishPr.Result, finishPr.LapCount);
                }

                finishRank.Add(finishPr);
            }

            Placings.SortPlaceRanks(finishRank, false, false);
            return finishRank;
        }

        // For reports that require (sum of legs) times for each boat.
        // returns the time at which a given boat has arrived at a given leg. 
        protected List<PlaceRank> CumalativeLegTimes(TrackDataList tdList, string fleet, int leg)
        {
            // Returns each in-fleet boat's elapsed time from its own start to the end of leg
            // `leg`, which counts from 0, with score equal to that time in seconds.
            List<PlaceRank> times = new List<PlaceRank>();

            // With no event data, an empty list is returned before any boat is examined.
            if (tdList.EventData == null)
                return times;

            // Legs are numbered starting with 0
            for (int tdIx = 0; tdIx < tdList.Count; tdIx++)
            {
               TrackData td = tdList[tdIx];
                if (td == null || !( td.InFleet(tdList.EventData, fleet)))
                continue;
                Result result = tdList.EventData.GetResult(td);
                Track track = td.CurrentTrack;
                PlaceRank legRank;
                // Only boats whose track has an entry for this leg get a row. The others are left
                // out instead of being given a placeholder.
                if (leg < track.Legs.Count)
                {
                    // Legs[leg] is the track index where the leg ends. A boat counts as having
                    // finished the leg once its NextLeg is beyond `leg`.
                    int tkIx = track.Legs[leg];
                    // If boat has completed leg, use the actual time at the end of the leg
                    if (track.Legs.NextLeg > leg)
                    {
                        DateTime legTime = track[tkIx].utc;
                        // For example, a start at 10:00:00 UTC and a leg end at 10:12:30 UTC give
                        // 750 seconds, which is stored both as the score and as the time.
                        TimeSpan elapsedTime = legTime.Subtract(td.StartUtc);
                        legRank = new PlaceRank(tdIx, elapsedTime.TotalSeconds, elapsedTime, true, result.WithoutAdjustments());
                    }
                    else
                    {
                        // For an unfinished leg, the predicted leg end time is used as it stands,
                        // and the entry is flagged as not actual (false).
                        TimeSpan predictedTime = td.PredictedLegEndTime(tdList.EventData, leg);
                        legRank = new PlaceRank(tdIx, predictedTime.TotalSeconds, predictedTime, false, result.WithoutAdjustments());
                    }
                    times.Add(legRank);
                }
            }

            Placings.SortPlaceRanks(times, false, false);
            return times;
        }

        // For reports that require deltas for each boat.
        // returns the time at which a given boat has arrived at a given leg. 
        protected List<PlaceRank> IncrementalLegTimes(TrackDataList tdList, string fleet, int leg)
        {
            // Returns how long each in-fleet boat took over leg `leg` alone. Legs[leg - 1] is
            // read, so callers pass leg of 1 or more.
            List<PlaceRank> times = new List<PlaceRank>();

            // Legs are numbered starting with 0
            for (int tdIx = 0; tdIx < tdList.Count; tdIx++)
            {
               TrackData td = tdList[tdIx];
                if (td == null || !( td.InFleet(tdList.EventData, fleet)))
                    continue;
                Result result = tdList.EventData.GetResult(td);
                Track track = td.CurrentTrack;
                PlaceRank legRank;
                // Boats that have not reached the end of the previous leg are left out.
                if (track.Legs.NextLeg > leg - 1)
                {
                    // The previous leg's end is the default starting point for the leg being
                    // measured.
                    DateTime prevLegtime = track[track.Legs[leg - 1]].utc;
                    // If boat has completed leg, use the actual time at the end of the leg
                    if (track.Legs.NextLeg > leg)
                    {
                        // Leg 1 is measured from the boat's own StartUtc rather than from the
                        // track point stored for the previous leg.
                        if (leg == 1)
                        {
                            // for leg 1, prevtime is the start time, correcting for the delay when we are closing the start
                            // gap and race events have an extended start period.
                            prevLegtime = td.StartUtc;
                        }
                        DateTime legTime = track[track.Legs[leg]].utc;
                        TimeSpan elapsedTime = legTime.Subtract(prevLegtime);
                        legRank = new PlaceRank(tdIx, elapsedTime.TotalSeconds, elapsedTime, true, result.WithoutAdjustments());
                    }
                    else
                    {
                        // For an unfinished leg, the predicted leg end time is measured from the
                        // start. Subtracting the previous leg's offset from the start leaves only
                        // this leg. For example, a previous leg ending 20 minutes after the start
                        // and a predicted end of 32 minutes give 12 minutes. For leg 1 the offset
                        // stays zero.
                        TimeSpan prevLegOffset = TimeSpan.FromSeconds(0);
                        if (leg > 1)
                        {
                            prevLegOffset = prevLegtime.Subtract(td.StartUtc);
                        }
                        TimeSpan predictedTime = td.PredictedLegEndTime(tdList.EventData, leg) - prevLegOffset;
                        legRank = new PlaceRank(tdIx, predictedTime.TotalSeconds, predictedTime, false, result.WithoutAdjustments());
                    }
                    times.Add(legRank);
                }
            }

            Placings.SortPlaceRanks(times, false, false);
            return times;
        }

        /// <summary>
        /// Linear search by tdList index. It returns the first match, or null when the boat is not
        /// in the list, so callers must check for null.
        /// </summary>
        protected PlaceRank FindInfo(List<PlaceRank> times, int tdIx)
        {
            foreach (PlaceRank pr in times )
            {
                if ( pr.Index == tdIx)
                    return pr;
            }

            return null;
        }

      /// <summary>
      /// Creates a formatted report
      /// </summary>
      /// <param name="format">Output format of the report</param>
      public string CreateReport(ReportOutputFormat format)
      {
          // The output format is passed straight to the formatter. Which formats it supports is up
          // to the formatter; CloudReportFormatter, for example, answers HTML with a message
          // string.
          return _formatter.CreateReport(format);
      }

      /// <summary>
      /// Starts the formatter's report. Call it before DefineHeadings and AddRow, since the
      /// formatter creates its first table here.
      /// </summary>
      protected void Initialize(EventData ed, string title, string tableTitle, string description)
      {
          _formatter.Initialize(ed, title, tableTitle, description);
      }

      protected void DefineHeadings(IList<string> headingText, IList<string> alignAttr)
      {
          _formatter.DefineHeadings(headingText, alignAttr);
      }

      protected void AddSimilarTable(string title, string description)
      {
          _formatter.AddSimilarTable(title, description);
      }

      protected void AddNewTable(string title, string description)
      {
          _formatter.AddNewTable(title, description);
      }

      /// <summary>
      /// Adds a row to the formatter's most recent table. Cells should follow the order of the last
      /// headings defined.
      /// </summary>
      protected void AddRow(IList<string> row)
      {
          _formatter.AddRow(row);
      }
   }

   /// <summary>
   /// Results table per fleet, with place, code, name, details and finish columns. Training events
   /// and flexible or multiple starts change the columns.
   /// </summary>
   public class ReportRaceResults : ReportWriter
   {
      public ReportRaceResults(TrackDataList tdList, IReportFormatter formatter)
          : base ("Race Results", formatter)
      {
         // The list is stored before the early return, so a writer is still built when there is no
         // race data. In that case no table content is added.
         _tdList = tdList;

          // Don't generate report (yet) if no data loaded.
          if (_tdList == null || _tdList.EventData == null || !_tdList.IsRaceEvent)
              return;

         EventData ed = _tdList.EventData;
            string[] fleets = ed.GetFleetsIfInUse();
         // With no fleets in use, fleet1 is the empty string and the first table gets an empty
         // title. Otherwise it is titled "Fleet " plus the first fleet.
         string fleet1 = fleets.Length == 0 ? "" : fleets[0];
         string fleet1Text = fleet1.Length == 0 ? "" : "Fleet " + fleet1;

         Initialize(ed, "Race Results for: " + ed.NameContext, fleet1Text, "");

         // There are seven headings but six alignments. CloudReportFormatter.DefineHeadings pads
         // missing alignments with "right".
         List<string> headings = new List<string>( new string[] {
             "Place", "Code", "Name", "Details", 
             "Finish Time", "Finish Elapsed", "Finish Place" } );
         List<string> alignments = new List<string> { "right", "left", "left", "left", "right", "right" };
         if (ed.Type == EventData.EventType.Training)
         {
             // Index 5 here is "Finish Elapsed". After it is removed and the two lap columns are
             // added, the training headings run Place, Code, Name, Details, Finish Time, Finish
             // Place, Laps, Lap Time. These match the cells ReportResults adds in its training
             // branch.
             headings.RemoveAt(5); // no Finish Place column
             headings.Add("Laps");
             headings.Add("Lap Time");
             alignments.Insert(5, "right");
         }

         // Do we add a start in case we are using flexible times?
         if (ed.StartAnalysisMode == EventData.StartMode.Free || ed.NumStarts > 1)
         {
             // "Start Offset" goes in before "Finish Time". ReportResults adds the matching cell
             // after Details under the same condition, so headings and cells stay aligned.
             headings.Insert(4, "Start Offset");
             alignments.Insert(4, "right");
         }
         // Make sure all the source data are loaded, so that predicted-time corrections are allowed
         _tdList.GotoLast();

         // Without fleets, every boat is reported in one table with the fleet "" and the event's
         // default course.
         if (fleets.Length == 0)
         {
             DefineHeadings(headings, alignments);
             ReportResults("", ed.DefaultCourse);
         }
         else
         {
             // field by fleet
             for (int fleetIx = 0; fleetIx < fleets.Length; fleetIx++)
             {
                 string fleet = fleets[fleetIx];

                 // Get the finish that this fleet is sailing
                 string[] course = ed.GetCourse(fleet);
                 // The first fleet writes into the table created by Initialize, which was already
                 // titled for fleets[0]. Each later fleet opens a new table first.
                 if (fleetIx > 0)
                 {
                     AddNewTable("Fleet " + fleet, "");
                 }

                 // Headings are defined again for every fleet, using the same lists.
                 DefineHeadings(headings, alignments);

                 ReportResults(fleets[fleetIx], course);
             }
         }
      }
      

      /// <summary>
      /// Adds one row per in-fleet boat, in the order of the strict rankings for the fleet.
      /// </summary>
      private void ReportResults(string fleet, string[] course)
      {
         EventData ed = _tdList.EventData;
         Placings placings = _tdList.GetPlacings(fleet);

         foreach (PlaceRank pr in placings.StrictRankings)
         {
             int tdIx = pr.Index;
             TrackData td = _tdList[tdIx];
             if (td == null || !( td.InFleet(ed, fleet)))
                 continue;

            List<string> row = new List<string>();
            // The qualified place goes in the first column; the plain Place goes in the Finish
            // Place column further along.
            row.Add(pr.QualifiedPlace.ToString());
            row.Add(pr.Result.Code.String());
            row.Add(td.Trackee.Name);
            row.Add(td.Trackee.Details);

            DateTime startTime = td.StartUtc;
            TimeSpan elapsedTime;
            double elapsedSeconds = 0;

            // This is the same condition that inserted the "Start Offset" heading. The offset is
            // the boat's start minus the event's start, so a boat that started 90 seconds late
            // shows "01:30".
            if (_tdList.EventData.StartAnalysisMode == EventData.StartMode.Free || ed.NumStarts > 1)
            {
                elapsedTime = startTime.Subtract(ed.StartTime);
                elapsedSeconds = elapsedTime.TotalSeconds;
                row.Add(FormatTime((int)elapsedSeconds));
            }

            // Finish time of day is the local time of day of the boat's start plus its elapsed
            // finish time. For example, a start at 10:00:00 (36000 s) plus 3725 s gives 39725 s,
            // shown as "11:02:05". Unfinished boats show "-".
            row.Add(pr.Finished ? FormatTime((int)DateUtils.GetTimeOfDay(startTime.ToLocalTime()).Add(pr.FinishTime).TotalSeconds) : "-");
            if (ed.Type == EventData.EventType.Training)
            {
                row.Add(pr.Place.ToString());
                // Average lap time for finished boats is the whole seconds of the finish time
                // divided by the lap count, with at least 1 as divisor: 3600 s over 4 laps gives
                // "15:00". Unfinished boats with laps show LapScore in parentheses. Boats without
                // laps show "-".
                row.Add(pr.LapCount.ToString());
                 // For a marathon, compute the average lap time
                if (pr.Finished)
                    row.Add(FormatTime((int)pr.FinishTime.TotalSeconds / Math.Max(1, pr.LapCount)));
                else if (pr.LapCount > 0)
                    row.Add(FormatTime((int)pr.LapScore, false)); 
                else
                    row.Add ("-");
            }
            else
            {
                // Non-training rows end with elapsed finish time and place, matching the "Finish
                // Elapsed" and "Finish Place" headings.
                row.Add(pr.Finished ? FormatTime((int)pr.FinishTime.TotalSeconds) : "-");
                row.Add(pr.Place.ToString());
            }
            AddRow(row);
         }
      }
      private TrackDataList _tdList;
   }

    /// <summary>
    /// Maps report names to report classes. The names listed by ListReports must match the case
    /// labels in CreateReporter exactly, or selecting them throws.
    /// </summary>
    public static class ReportFactory
    {
        /// <summary>
        /// Lists the report names offered for an event type. Rally names depend only on the type;
        /// the race, general and training names also need either of two bits in Register.AppCode.
        /// </summary>
        public static string[] ListReports(EventData.EventType eventType)
        {
            List<string> names = new List<string>();
            if (eventType == EventData.EventType.Rally)
            {
                names.AddRange(new string[]
                    {
                        "Rally Course",  "Rally Course No Gates",  "Rally Results", 
                        "Rally Results Extra Precision", "Rally Schedule", "Rally Schedule Elapsed",
                        "Rally Penalties"
                    });
            }

            // In addition to rallies, only license have more detailed informaiton available to them
            if ((Register.AppCode & 32) != 0 || (Register.AppCode & 128) != 0)
            {
                 // Types without a case here, and any type when neither bit is set, add nothing,
                 // so the result can be an empty array.
                 if (eventType == EventData.EventType.Race)
                 {
                     names.AddRange(new string[]
                        {
                            "Race Results", "Scratch Leg Placings", "Leg Times",
                            "Relative Leg Times", "Positions Gained and Lost", "Leg Times Gained and Lost",
                            "Legs Summary", "Tacks Summary", "Mark Roundings",
                            "Handicap Race Results", "Handicap Leg Placings",
                            "Handicap Positions Gained and Lost", "Handicap Leg Times Gained and Lost",
                            "Current Placings"
                        });
                 }
                 else if (eventType == EventData.EventType.General)
                 {
                     names.AddRange(new string[]
                        {
                            "Race Results", "Scratch Leg Placings", "Leg Times",
                            "Relative Leg Times", "Positions Gained and Lost", "Leg Times Gained and Lost",
                            "Legs Summary", "Mark Roundings", "Current Placings"
                        });
                 }
                 else if (eventType == EventData.EventType.Training)
                 {
                     names.AddRange(new string[]
                        {
                            "Race Results", "Handicap Race Results", "Lap Times",
                            "Legs Summary", "Mark Roundings", "Tacks Summary", "Current Placings"
                        });
                 }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Builds only the rally reports, taking event data directly instead of a track list. Any
        /// other name reaches the throw below.
        /// </summary>
        public static ReportWriter CreateRallyReporter(EventData eventData, string reportName)
        {
            // Each report gets a new DesktopReportFormatter named after the report.
            IReportFormatter formatter = new DesktopReportFormatter(reportName);

            switch (reportName)
            {
                case "Rally Course": return new ReportRallyCourse(eventData, true, formatter);               
                case "Rally Course No Gates": return new ReportRallyCourse(eventData, false, formatter);               
                case "Rally Results": return new ReportRallyResults(eventData, false, formatter);               
                case "Rally Results Extra Precision": return new ReportRallyResults(eventData, true, formatter);               
                case "Rally Schedule": return new ReportRallySchedule(eventData, formatter);               
                case "Rally Schedule Elapsed": return new ReportRallyScheduleElapsed(eventData, formatter);               
                case "Rally Penalties": return new ReportRallyPenalties(eventData, formatter);               
            }
            // Unknown names throw InvalidOperationException. The message includes the license
            // folder.
            throw new InvalidOperationException(String.Format("Report {0} is not available - are you licensed? (License folder: {1})", reportName, TrackLibrary.LicenseDir));
       }
        /// <summary>
        /// Rally names are matched first and need no license check. All other names are matched
        /// only when either Register.AppCode bit is set; otherwise they fall through to the throw.
        /// </summary>
        public static ReportWriter CreateReporter(TrackDataList tdList, string reportName)
        {
            IReportFormatter formatter = new DesktopReportFormatter(reportName);

            switch (reportName)
            {
                case "Rally Course": return new ReportRallyCourse(tdList.EventData, true, formatter);               
                case "Rally Course No Gates": return new ReportRallyCourse(tdList.EventData, false, formatter);               
                case "Rally Results": return new ReportRallyResults(tdList.EventData, false, formatter);               
                case "Rally Results Extra Precision": return new ReportRallyResults(tdList.EventData, true, formatter);               
                case "Rally Schedule": return new ReportRallySchedule(tdList.EventData, formatter);               
                case "Rally Schedule Elapsed": return new ReportRallyScheduleElapsed(tdList.EventData, formatter);               
                case "Rally Penalties": return new ReportRallyPenalties(tdList.EventData, formatter);               
           }

           // In addition to rallies, only license have more detailed informaiton available to them
           if ((Register.AppCode & 32) != 0 || (Register.AppCode & 128) != 0)
           {
               // Every name listed by ListReports for Race, General and Training has a case here,
               // including "Lap Times" for training.
               switch (reportName)
               {
                   case "Race Results": return new ReportRaceResults(tdList, formatter);
                   case "Handicap Race Results": return new ReportHandicapRaceResults(tdList, formatter);
                   case "Scratch Leg Placings": return new ReportLegPlacings(tdList, formatter);
                   case "Handicap Leg Placings": return new ReportHandicapLegPlacings(tdList, formatter);
                   case "Leg Times": return new ReportLegTimes(tdList, formatter);
                   case "Relative Leg Times": return new ReportRelativeLegTimes(tdList, formatter);
                   case "Positions Gained and Lost": return new ReportPositionGains(tdList, formatter);
                   case "Leg Times Gained and Lost": return new ReportTimeGains(tdList, formatter);
                   case "Handicap Positions Gained and Lost": return new ReportHandicapPositionGains(tdList, formatter);
                   case "Handicap Leg Times Gained and Lost": return new ReportHandicapTimeGains(tdList, formatter);
                   case "Lap Times": return new ReportLapTimes(tdList, formatter);
                   case "Legs Summary": return new ReportLegsTable(tdList, formatter);
                   case "Tacks Summary": return new ReportTacksTable(tdList, formatter);
                   case "Mark Roundings": return new ReportMarkRoundings(tdList, formatter);
                   case "Current Placings": return new ReportCurrentPlacings(tdList, true, formatter);
               }
           }
           
            throw new InvalidOperationException(String.Format("Report {0} is not available - are you licensed? (License folder: {1})", reportName, TrackLibrary.LicenseDir));
        }
    }


    // Formatting a report for the cloud, where no formatting is possible, and the reader uses Javascript
    // to remake the tables.
    public class CloudReportFormatter : IReportFormatter
    {
        /// <summary>
        /// One output table: its title, description and rows in the order they were added. Headings
        /// are not stored per table; they live on the formatter.
        /// </summary>
        private class ReportTable
        {
            public string Title;
            public string Description;
            public List<IList<string>> Rows;
        }
        /// <summary>
        /// Header values for the JSON and CSV output. They keep these defaults until Initialize
        /// receives event data.
        /// </summary>
        string racename = string.Empty;
        uint racenum = 1;
        string yachtclass = string.Empty;
        string lat = "";
        string lon = "";
        string bearingname = string.Empty;
        string windspd = string.Empty;
        string datestr = string.Empty;

        /// <summary>
        /// One heading list and alignment list serve every table; the last DefineHeadings call
        /// applies to all tables when the report is written.
        /// </summary>
        IList<string> _headingText;
        IList<string> _alignAttr;
        List<ReportTable> _tables;

        /// <summary>
        /// Initialize is called with no event data so that the table list exists and holds one "No
        /// Data Available" table before any report writes to it.
        /// </summary>
        public CloudReportFormatter(string reportName)
        {
            Initialize(null, reportName, "No Data Available", "");
        }

       /// <summary>
       /// Lists the formats this formatter renders; HTML is not among them.
       /// </summary>
       public static ReportOutputFormat[] AvailableFormats
       {
           get
           {
               return new ReportOutputFormat[2] { ReportOutputFormat.CSV, ReportOutputFormat.JSON };
           }
       }

       /// <summary>
       /// HTML and any other format return an explanatory message as the report text instead of
       /// throwing.
       /// </summary>
       public string CreateReport(ReportOutputFormat format)
       {
           switch (format)
           {
               case ReportOutputFormat.CSV:
                   return CreateCsvReport();
               case ReportOutputFormat.JSON:
                   return CreateJsonReport();
               case ReportOutputFormat.HTML:
               default:
                   return String.Format("Report format {0} not supported", format.ToString());
           }
       }

       /// <summary>
       /// Each call starts a fresh table list. Header fields are replaced only when eventData is
       /// non-null; otherwise they keep their earlier values.
       /// </summary>
       public void Initialize(EventData eventData, string title, string tableTitle, string description)
       {
           Title = title == null ? "" : title;
           if (eventData != null)
           {
               datestr = eventData.StartLocalTime.ToString("d MMM yyyy");
               racename = eventData.RaceName;
               racenum = eventData.RaceNumber;
               yachtclass = eventData.YachtClass;

               TrackBounds cb = eventData.CourseBounds;

               lat = TtMath.FormatLatitudeForReport(cb.CenterLat);
               lon = TtMath.FormatLongitudeForReport(cb.CenterLon);

               // A bearing or speed of -1 is skipped, which leaves the wind fields empty in the
               // output.
               if (eventData.Wind.EstimatedBearing != -1)
                   bearingname = TtMath.BearingName(eventData.Wind.EstimatedBearing);

               // The speed is converted to local units, rounded, and followed by the default unit
               // name.
               if (eventData.Wind.SpeedKmh != -1.0)
                   windspd = Math.Round(TtUtils.LocalizedSpeed(eventData.Wind.SpeedKmh)) + " " + Settings.DefaultSpeedUnitsName;

           }
           _tables = new List<ReportTable>();
           AddNewTable(tableTitle, description);
       }

       public string Title { get; private set; }

      /// <summary>
      /// Produces an object with the header fields, a "wind" object (bearing, speed) and a "tables"
      /// array. Each table holds title, desc, headings ({hdg, align}) and rows, which are arrays of
      /// {val, align} cells.
      /// </summary>
      public string CreateJsonReport()
      {
           JsonMap report = ReportHeaderJson();
           report.Members.Add("wind", ReportWindJson());
           var tables = new JsonArray();
           foreach (ReportTable table in _tables)
               tables.Members.Add(ReportTableJson(table));
           report.Members.Add("tables", tables);
           return report.String();
      }

       /// <summary>
       /// racenum is stored as uint and cast to int for the JSON number.
       /// </summary>
       private JsonMap ReportHeaderJson()
       {
           return new JsonMap()
           {
               Members = {
                   {"title", new JsonString(Title)},
                   {"date", new JsonString(datestr)},
                   {"racename", new JsonString(racename)},
                   {"racenum", new JsonInt((int)racenum)},
                   {"yachtclass", new JsonString(yachtclass)},
                   {"lat", new JsonString(lat)},
                   {"lon", new JsonString(lon)}
               }
           };
       }

       private JsonMap ReportWindJson()
       {
           return new JsonMap()
           {
               Members = {
                   {"bearing", new JsonString(bearingname)},
                   {"speed", new JsonString(windspd)}
               }
           };
       }

       private JsonObject ReportTableJson(ReportTable table)
       {
           var obj = new JsonMap();
           obj.Members.Add("title", new JsonString(table.Title));
           obj.Members.Add("desc", new JsonString(table.Description));

           // The headings
           var headers = new JsonArray();
           // The shared headings are written into every table. When DefineHeadings was never
           // called, the headings array is empty.
           if (_headingText != null)
           {
               for (int col = 0; col < _headingText.Count; ++col)
               {
                   var hdgObj = new JsonMap();
                   hdgObj.Members.Add("hdg", new JsonString(_headingText[col]));
                   string align = "right";
                   if (col < _alignAttr.Count) align = _alignAttr[col];
                   hdgObj.Members.Add("align", new JsonString(align));
                   headers.Members.Add(hdgObj);
               }
           }
           obj.Members.Add("headings", headers);   

           var rows = new JsonArray();
           // Each cell takes the alignment of its column. Cells past the known alignments default
           // to "right", so rows longer than the headings still render.
           foreach (List<string> tableRow in table.Rows)
           {
               var row = new JsonArray();

               for (int colIx = 0; colIx < tableRow.Count; ++colIx)
               {
                   string cellValue = tableRow[colIx];
                   var val = new JsonMap();

                   val.Members.Add("val", new JsonString(cellValue));
                    string align = "right";
                    if (colIx < _alignAttr.Count) align = _alignAttr[colIx];
                    val.Members.Add("align", new JsonString(align));
                   row.Members.Add(val);
               }
               rows.Members.Add(row);
           }
           obj.Members.Add("rows", rows);
           return obj;
       }

       /// <summary>
       /// First line is "# Title: racename". Then comes a description line, but only when there is
       /// a single table. Then a header row and one line per row, with cells joined by ", " as they
       /// stand.
       /// </summary>
       public string CreateCsvReport()
       {
           string csv = "# " + Title + ": " + racename + "\n";

           if (_tables.Count == 1 && _tables[0].Description.Length > 0)
               csv += "# " + _tables[0].Description + "\n";

           bool first = true;

           // Without headings, only the comment lines are returned and no rows are written.
           if (_headingText == null)
               return csv;

           foreach (string heading in _headingText)
           {
               if (first)
               {
                   first = false;
                   // With more than one table, the header row starts with a "Table" column, and
                   // each data row starts with its table's title to fill it.
                   if (_tables.Count > 1) csv += "Table, ";
               }
               else
                   csv += ", ";
               csv += heading;
           }
           csv += "\n";

           if (_tables == null)
               return csv;

           foreach (ReportTable table in _tables)
           {
               foreach (List<string> tableRow in table.Rows)
               {
                   if (_tables.Count > 1) csv += table.Title + ", ";
                   first = true;

                   foreach (string cell in tableRow)
                   {
                       if (first)
                       {
                           first = false;
                       }
                       else
                           csv += ", ";
                       csv += cell;
                   }
                   csv += "\n";
               }
           }

           return csv;
       }

       /// <summary>
       /// The alignment list is rebuilt to match the heading count: extra alignments are dropped
       /// and missing ones become "right". Seven headings with six alignments give "right" for the
       /// seventh.
       /// </summary>
       public void DefineHeadings(IList<string> headingText, IList<string> alignAttr)
       {
           _headingText = headingText;

           _alignAttr = new List<string>();
           if (_headingText != null)
           {
               for (int col = 0; col < _headingText.Count; ++col)
               {
                   if (col < alignAttr.Count)
                       _alignAttr.Add(alignAttr[col]);
                   else
                       _alignAttr.Add("right");
               }
           }
       }

       /// <summary>
       /// Null title or description become empty strings, so the CSV and JSON writers can read them
       /// directly.
       /// </summary>
       public void AddNewTable(string title, string description)
       {
           ReportTable newTable = new ReportTable();
           newTable.Title = title == null ? "" : title;
           newTable.Description = description == null ? "" : description;
           newTable.Rows = new List<IList<string>>();
           _tables.Add(newTable);
       }

       /// <summary>
       /// Here a similar table is simply a new table; headings are shared anyway.
       /// </summary>
       public void AddSimilarTable(string title, string description)
       {
           AddNewTable(title, description);
       }

       public void AddRow(IList<string> row)
       {
           // Rows always go into the most recently added table, which exists from Initialize
           // onward.
           ReportTable table = _tables[_tables.Count - 1];
           table.Rows.Add(row);
       }
    }
}
