/*
 * Builds a race report of handicap (corrected) placings, with one row per competitor showing
 * scratch and corrected place and time, followed by the corrected place after each leg. The
 * constructor returns early unless the list holds a race event. Otherwise it writes the heading
 * and the column headings, then produces one table on the default course, or one table per fleet,
 * each with that fleet's own course. ReportPlaces gets the final scratch and corrected rankings
 * once per table through the base class. It then computes leg rankings for each leg of each row,
 * and writes rows in corrected-ranking order.
 */
using SelnoRa.Framework;
using SelnoRa.Model;
using System;
using System.Collections.Generic;

namespace SelnoRa.Reports
{
   public class ReportHandicapLegPlacings : ReportWriter
   {
      private TrackDataList _tdList;

      public ReportHandicapLegPlacings(TrackDataList tdList, IReportFormatter formatter)
         : base("Handicap Leg Placings", formatter)
      {
         _tdList = tdList;
         // Returning here happens before Initialize, so a null list, missing event data or a
         // non-race event leaves the report with no heading and no tables.
         if (_tdList == null || _tdList.EventData == null || _tdList.EventType != EventData.EventType.Race) return;
         EventData eventData = _tdList.EventData;
         string[] fleets = eventData.GetFleetsIfInUse();
         // Only the first fleet's name reaches the main heading; each later fleet gets its own
         // table title in the fleet loop below.
         string fs = (fleets.Length == 0) ? "" : fleets[0];
         string fltName = (fs.Length == 0) ? "" : "Fleet " + fs;

         // Report heading.
         // The second parameter is used by the SelnoRa.Reports application to create a 
         // default output file name.
         Initialize(eventData,
            "Handicap Leg Placings for: " + eventData.NameContext,
            fltName,
            "Times in () are estimated.  Handicap mode: " + Settings.GetHandicapModeName(_tdList.EventData.HandicapMode) + ", " + _tdList.EventData.HandicapCourseType
         );

         //Report headings.
         List<string> headings = new List<string>(new string[] { "Name", "Details" });
         // This column appears only in TCC or rating mode, and ReportPlaces adds its cell under
         // the same two conditions, so the two must change together to keep cells under their
         // headings.
         if (_tdList.HandicapMode == Settings.Handicap.tcc)   // V 11.0
            headings.Add("TCC");
         else if (_tdList.HandicapMode == Settings.Handicap.rating)
            headings.Add("ToD");
         headings.AddRange(new string[] { "Scratch Place", "Scratch Time", "Corrected Place", "Corrected Time" }); //V11.0 changed to Scratch and Corrected

         List<string> justification = new List<string>(new string[] { "left", "left", "right", "right", "right", "right", "right" });

         if (fleets.Length == 0)
         {
            // The loop runs to Length inclusive, which gives one more leg than there are course
            // entries; a course of 3 entries yields Leg 1 to Leg 4, matching the 1 to 1 +
            // course.Length leg loop in ReportPlaces.
            for (int i = 0; i <= eventData.DefaultCourse.Length; i++)
               headings.Add("Leg " + (i + 1));
            DefineHeadings(headings, justification);
            ReportPlaces("", eventData.DefaultCourse);
         }
         else
         {
            for (int i = 0; i < fleets.Length; i++)
            {
               string[] course = eventData.GetCourse(fleets[i]);
               // Copying the base headings keeps one fleet's leg columns from piling onto the next
               // fleet's table.
               var headings2 = new List<string>(headings);
               for (int j = 0; j <= course.Length; j++)
                  headings2.Add("Leg " + (j + 1));
               // The first fleet writes into the table Initialize opened, and each later fleet
               // opens a new one.
               if (i > 0) AddNewTable("Fleet " + fleets[i], "");
               DefineHeadings(headings2, justification);
               ReportPlaces(fleets[i], course);
            }
         }
      }

      private void ReportPlaces(string fleet, string[] course)
      {
         List<PlaceRank> scratchRankings, correctedRankings;
         ComputeFinalPlacings(_tdList, fleet, out scratchRankings, out correctedRankings);
         // Rows are emitted in corrected-ranking order, and competitors outside the requested
         // fleet are skipped.
         for (int i = 0; i < correctedRankings.Count; i++)
         {
            int ix = correctedRankings[i].Index;
            TrackData td = _tdList[ix];
            if (td.InFleet(_tdList.EventData, fleet))
            {
               List<string> row = new List<string>();

               // Report personal indentification
               row.Add(td.Trackee.Name);
               row.Add(td.Trackee.Details);

               // If using TCC or ToD, report either of them
               if (_tdList.HandicapMode == Settings.Handicap.tcc)   // V 11.0
                  row.Add(td.Trackee.GetTcc(_tdList.EventData.HandicapCourseType).ToString("F4"));
               else if (_tdList.HandicapMode == Settings.Handicap.rating)
                  row.Add(td.Trackee.GetTod(_tdList.EventData.HandicapCourseType).ToString("F1"));

               // Report scratch place and time
               PlaceRank pr = Placings.FindPlace<PlaceRank>(ix, scratchRankings);
               row.Add(pr.Place.ToString());
               // The Finished flag goes to FormatTime along with the whole seconds; the heading
               // tells readers that times in parentheses are estimated.
               row.Add(FormatTime((int)pr.FinishTime.TotalSeconds, pr.Finished, false));

               // Report handicap net place and time
               PlaceRank hpr = correctedRankings[i];
               row.Add(hpr.Place.ToString());
               // The corrected time comes from Score cast to whole seconds, so any fraction is
               // dropped.
               row.Add(FormatTime((int)hpr.Score, hpr.Finished, false));

               //Report handicap placing after each leg.
               for (int leg = 1; leg <= 1 + course.Length; leg++)
               {
                  List<PlaceRank> rankings = ComputeHandicapLegPlacings(_tdList, fleet, leg, correctedRankings);
                  PlaceRank hplr = Placings.FindPlace<PlaceRank>(ix, rankings);
                  // A competitor missing from that leg's rankings gets a dash instead of a place.
                  if (hplr == null)
                     row.Add("-");
                  else
                     row.Add(hplr.Place.ToString());
               }
               AddRow(row);
            }
         }
      }
   }
}
