/*
 * Reports how many corrected places each race competitor gained or lost over each leg, measured
 * from its corrected place 30 seconds after its fleet's start. The constructor follows the same
 * early-return, heading and per-fleet table pattern as the other handicap reports. ReportGains
 * gets the final scratch and corrected rankings and a ranking snapshot at start plus 30 seconds.
 * Then, for each competitor in corrected order, it writes its places and a signed change per leg
 * against the last placing it had.
 */
using SelnoRa.Framework;
using SelnoRa.Model;
using System;
using System.Collections.Generic;

namespace SelnoRa.Reports
{
   internal class ReportHandicapPositionGains : ReportWriter
   {
      private TrackDataList _tdList;

      public ReportHandicapPositionGains(TrackDataList tdList, IReportFormatter formatter)
         : base("Handicap Position Gains", formatter)
      {
         _tdList = tdList;
         // Unlike the leg placings report, this one also requires a current track before anything
         // is written.
         if (_tdList == null || _tdList.EventData == null || _tdList.CurrentTrack == null || _tdList.EventType != EventData.EventType.Race) return;
         EventData eventData = _tdList.EventData;
         string[] fleets = eventData.GetFleetsIfInUse();
         string fs = (fleets.Length == 0) ? "" : fleets[0];
         string fltName = (fs.Length == 0) ? "" : "Fleet " + fs;

         // Report heading.
         // The second parameter is used by the SelnoRa.Reports application to create a 
         // default output file name.
         Initialize(eventData,
            "Handicap Position Gains for: " + eventData.NameContext,
            fltName,
            "Adjusted Places gained or lost for each leg."
         );

         //Report headings.
         List<string> headings = new List<string>(new string[] { "Name", "Details", "Scratch Place", "Corrected Place", "At 30 sec" });
         // Justification grows alongside the headings, so every leg column added below is
         // right-aligned.
         List<string> justification = new List<string>(new string[] { "left", "left", "right", "right", "right" });

         if (fleets.Length == 0)
         {
            for (int i = 0; i <= eventData.DefaultCourse.Length; i++)
            {
               headings.Add("Leg " + (i + 1));
               justification.Add("right");
            }
            DefineHeadings(headings, justification);
            ReportGains("", eventData.DefaultCourse);
         }
         else
         {
            for (int i = 0; i < fleets.Length; i++)
            {
               string[] course = eventData.GetCourse(fleets[i]);
               var headings2 = new List<string>(headings);
               // Each fleet copies both lists, so leg columns from earlier fleets never carry
               // over.
               var justification2 = new List<string>(justification);    // V9.1 was justification.  Fixed typo.
               for (int j = 0; j <= course.Length; j++)
               {
                  headings2.Add("Leg " + (j + 1));
                  justification2.Add("right");
               }
               if (i > 0) AddNewTable("Fleet " + fleets[i], "");
               DefineHeadings(headings2, justification2);
               ReportGains(fleets[i], course);
            }
         }
      }

      private void ReportGains(string fleet, string[] course)
      {
         List<PlaceRank> scratchRankings, correctedRankings;
         ComputeFinalPlacings(_tdList, fleet, out scratchRankings, out correctedRankings);
         // For an unfleeted race the fleet is empty, and this start time becomes the base of the
         // 30-second snapshot.
         DateTime startUtc = _tdList.EventData.GetStartTime(fleet);
         IList<PlaceRank> rankingsAt30 = ComputePlacesAtOffset(_tdList, fleet, DateUtils.AddTimeSpan(startUtc, TimeSpan.FromSeconds(30)), true);
         for (int i = 0; i < correctedRankings.Count; i++)
         {
            int ix = correctedRankings[i].Index;
            TrackData td = _tdList[ix];
            if (td.InFleet(_tdList.EventData, fleet))
            {
               Track track = td.CurrentTrack;
               List<string> row = new List<string>();

               // Report personal indentification
               row.Add(td.Trackee.Name);
               row.Add(td.Trackee.Details);

               // Report scratch place
               PlaceRank pr = Placings.FindPlace<PlaceRank>(ix, scratchRankings);
               row.Add(pr.Place.ToString());

               // Report corrected place
               PlaceRank hpr = correctedRankings[i];
               row.Add(hpr.Place.ToString());

               // Report place at 30 seconds into race
               PlaceRank atStart = Placings.FindPlace<PlaceRank>(ix, rankingsAt30);
               // This early placing is the baseline for the change shown in the first leg column.
               row.Add(atStart.Place.ToString());

               // Begin with earliest useful placing
               PlaceRank firstPlace = atStart;
               //Report handicap placing after each leg.
               for (int leg = 1; leg <= track.Legs.Count && leg <= 1 + course.Length; leg++)
               {
                  List<PlaceRank> rankings = ComputeHandicapLegPlacings(_tdList, fleet, leg, correctedRankings);
                  PlaceRank hplr = Placings.FindPlace<PlaceRank>(ix, rankings);
                  if (hplr == null)
                     row.Add("-");
                  else
                  {
                     // A lower place number is better, so place 5 at 30 seconds and 3 after leg 1
                     // gives -2, and then 4 after leg 2 gives +1.
                     int diff = hplr.Place - firstPlace.Place;
                     row.Add(diff > 0 ? "+" + diff : diff.ToString());
                     // The baseline moves only when a placing is found, so after a dash the next
                     // leg compares against the last known placing.
                     firstPlace = hplr;
                  }
               }
               AddRow(row);
            }
         }
      }
   }
}
