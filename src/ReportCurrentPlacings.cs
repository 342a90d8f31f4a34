using SelnoRa.Framework;
using SelnoRa.Model;
using System;
using System.Collections.Generic;

namespace SelnoRa.Reports
{
   /// <summary>
   /// Builds one placings table per fleet, or a single table when no fleets are in use, ranked from
   /// the track list's placings.
   /// </summary>
   internal class ReportCurrentPlacings : ReportWriter
   {
      public ReportCurrentPlacings(TrackDataList tdList, bool navEnd, IReportFormatter formatter)
         : base("Current Placings", formatter)
      {
         EventData e = tdList == null ? null : tdList.EventData;
         // Leaves the report empty unless this is a race event with at least one track, so
         // tdList[0] below is always present.
         if (tdList == null || e == null || tdList.Count == 0 || !tdList.IsRaceEvent) return;

         // Save the index of the one in the tdList with the latest
         // end-time.  This is the one that should show the true current placings.
         // Also navigate it to show the latest placings along the way.
         if (navEnd)
         {
            // Ties keep the lower index because only a strictly later time replaces the candidate.
            DateTime t = tdList[0].CurrentTrack.LastRecord.utc;
            int currentTrackIndex = 0;
            for (int i = 1; i < tdList.Count; i++)
            {
               DateTime candidate = tdList[i].CurrentTrack.LastRecord.utc;
               if (candidate > t)
               {
                  t = candidate;
                  currentTrackIndex = i;
               }
            }
            tdList.CurrentIndex = currentTrackIndex;
            // Moving the chosen track to its last record makes CurrentRecord below the latest time
            // in the whole list.
            tdList.CurrentTrack.Navigate(tdList.CurrentTrack.LastIndex);
         }

          // Get the time of the current record -- the track at the current index.
          DateTime utc = tdList.CurrentTrack.CurrentRecord.utc;
          // Elapsed for the first table uses the event start; the later fleet tables use each
          // fleet's own start time instead.
          TimeSpan elapsed = utc.Subtract(e.StartTime);
          string[] fleets = e.GetFleetsIfInUse();
          // An empty fleet string selects all entrants and leaves the fleet prefix out of the
          // subheading.
          string fs = (fleets.Length == 0) ? "" : fleets[0];
          string fltName = (fs.Length == 0) ? "" : "Fleet " + fs + ", ";

          // Report heading.
          // The second parameter is used by the SelnoRa.Reports application to create a
          // default output file name.
          Initialize(e,
             "Current Placings for: " + e.NameContext,
             fltName + "Elapsed: " + elapsed.ToString(),
             "Course: " + e.GetCourseString(fs)
          );

         //Report headings.
         string distanceHeading = "Dist (" + Settings.DefaultLengthUnitsName + ")";
         var headings = new List<string>(new string[] { 
            "Name", "Details", "Place", "Handicap Place", "Completed Legs", distanceHeading + " to First", distanceHeading + " to Finish",
            "Start Offset", "TimeStamp", "Lat", "Long" });
         // There are only nine justification entries for eleven headings, so the last two columns
         // get no entry from this list.
         var justification = new List<string>(new string[] {
            "left", "left", "right", "right", "right", "right",  "right",  "right",  "right"});
         DefineHeadings(headings, justification);

         if (fleets.Length == 0)
         {
            ReportPlaces(tdList, "");
         }
         else
         {
            ReportPlaces(tdList, fleets[0]);
            for (int i = 1; i < fleets.Length; i++)
            {
               // The same clock time is used for every fleet, so fleets with later starts show a
               // shorter elapsed time.
               elapsed = utc.Subtract(e.GetStartTime(fleets[i]));
               AddNewTable("Fleet " + fleets[i] + ", Elapsed: " + elapsed.ToString(), "Course: " + e.GetCourseString(fleets[i]));
               DefineHeadings(headings, justification);
               ReportPlaces(tdList, fleets[i]);
            }
         }
      }

      /// <summary>
      /// Adds one row per ranked entrant that belongs to the fleet, in the order of the uncorrected
      /// rankings.
      /// </summary>
      private void ReportPlaces(TrackDataList tdList, string fleet)
      {
         EventData eventData = tdList.EventData;
         DateTime startUtc = eventData.StartTime;
         Placings placings = tdList.GetPlacings(fleet);
         
         foreach (PlaceRank pr in placings.Rankings)
         {
            int ix = pr.Index;
            TrackData td = tdList[ix];
            // The rankings can hold entrants from other fleets or null slots, so those rows are
            // skipped here.
            if (td != null && td.InFleet(eventData, fleet))
            {
               var row = new List<string>();

               // Report personal indentification
               row.Add(td.Trackee.Name);
               row.Add(td.Trackee.Details);

               // Report fleet or overall place.
               row.Add(pr.Place.ToString());

               // Report corrected place
               PlaceRank pra = Placings.FindPlace<PlaceRank>(ix, placings.CorrectedRankings);
               // The corrected ranking is assumed to contain every index in the uncorrected
               // ranking, because the result is not checked for null.
               row.Add(pra.Place.ToString());

               // Report number of complete legs
               int completedLegs = 0;
               Track track = td.CurrentTrack;
               int legIndex = track.Legs.NextLeg - 1;
               // Leg 0 (the start) counts as none completed, and so does a leg that ends on the last
               // record. For example, NextLeg 4 with leg 3 ending before the last record gives 3.
               if (legIndex > 0 && track.Legs[legIndex] != track.LastIndex)
                  completedLegs = legIndex;
               row.Add(completedLegs.ToString());

               //Report distance to First and distance to Finish
               LogRecord lr = track.LastRecord;
               double toFinish = lr.DistanceToFinish;
               double toFirst = placings.DistanceToFirst(ix);
               // Distances are converted to the default length unit and rounded to whole units.
               row.Add(TtUtils.LocalizedDistance(toFirst).ToString("F0", TtMath.NumberFormat));
               row.Add(TtUtils.LocalizedDistance(toFinish).ToString("F0", TtMath.NumberFormat));

               // Report start offset
               row.Add(FormatTime((int)td.StartUtc.Subtract(startUtc).TotalSeconds, true, true));

               // Report TimeStamp, Lat, and Lon
               row.Add(DateUtils.UtcToStringWithMs(lr.utc));
               row.Add(TtMath.FormatLatitudeForReport(lr.lat));
               row.Add(TtMath.FormatLongitudeForReport(lr.lon));

               AddRow(row);
            }
         }
      }
   }
}
