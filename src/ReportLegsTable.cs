/*
 * Writes one statistics table per completed race leg, giving each competitor's distance, time,
 * handicap-adjusted time, port and starboard deviation, VMG, speeds and any custom statistics. The
 * constructor finds the track that has progressed furthest and uses it as the exemplar for the
 * number of legs and each leg's aspect text. ReportLeg gathers a row for every list entry, then
 * orders the rows by leg time, with competitors lacking that leg pushed after everyone who has it.
 */
using SelnoRa.Framework;
using SelnoRa.Model;
using System;
using System.Collections.Generic;

namespace SelnoRa.Reports
{
   internal class ReportLegsTable : ReportWriter
   {
      private TrackDataList _tdList;
      private DateTime _startUtc;

      public ReportLegsTable(TrackDataList tdList, IReportFormatter formatter)
         : base("Legs Summary", formatter)
      {
         _tdList = tdList;
         if (_tdList == null || _tdList.EventData == null || !_tdList.IsRaceEvent) return;

         // Use the current track as the reference to give an accurate count of legs.
         int numLegs = 0;
         // The strict comparison keeps the first track on ties; NextLeg values 3, 5, 5 give
         // numLegs 5 and exemplar index 1.
         int exemplarIndex = 0;
         for (int i = 0; i < _tdList.Count; i++)
         {
            if (_tdList[i].CurrentTrack != null && _tdList[i].CurrentTrack.Legs.NextLeg > numLegs)
            {
               numLegs = _tdList[i].CurrentTrack.Legs.NextLeg;
               exemplarIndex = i;
            }
         }
         // A leg counts only while leg is below NextLeg (see ReportLeg), so with NextLeg under 2
         // no leg is complete and the report stays empty, without even a heading.
         if (numLegs < 2) return;

         EventData eventData = _tdList.EventData;
         _startUtc = eventData.StartTime;
         LogTotals lt = _tdList[exemplarIndex].CurrentTrack.GetLegTotals(1);
         // The aspect string goes in the summary
         Initialize(eventData, "Legs Summary for: " + eventData.NameContext, "Leg 1", lt.AspectString());

         string distanceHeading = "Distance (" + Settings.DefaultLengthUnitsName + ")";
         string speedUnits = Settings.DefaultSpeedUnitsName;
         string minSpeed = "Min " + speedUnits;
         string maxSpeed = "Max " + speedUnits;
         List<string> headings = new List<string>(new string[] { "Trackee", distanceHeading, "Time", "Adj Time", "Port Deviation", "Stbd Deviation", "VMG", speedUnits, minSpeed, maxSpeed });  // V11 changed from Elapsed to Time
         List<string> justification = new List<string>(new string[] { "left", "right", "right", "right", "right", "right", "right", "right", "right", "right" });
         // Each custom statistic adds a column here, and ReportLeg appends its values in the same
         // order.
         foreach (StatDictionary.StatDef def in _tdList.CustomStats)
         {
            headings.Add(def.LongName);
            justification.Add("right");
         }
         DefineHeadings(headings, justification);
         ReportLeg(1);
         // Tables run from leg 2 to numLegs - 1, so numLegs 5 yields tables for legs 1 to 4.
         for (int i = 2; i < numLegs; i++)
         {
            LogTotals lt2 = _tdList[exemplarIndex].CurrentTrack.GetLegTotals(i);
            // The aspect string goes in the summary
            AddNewTable("Leg " + i, lt2.AspectString());
            DefineHeadings(headings, justification);
            ReportLeg(i);
         }
      }

      private void ReportLeg(int leg)
      {
         List<PlaceRank> placeRankings = new List<PlaceRank>();
         List<List<string>> rows = new List<List<string>>();
         double maxSeconds = 0;
         // Every entry adds a row, empty for non-competitors or tracks without this leg, so that
         // pr.Index can later find its row by list position.
         for (int i = 0; i < _tdList.Count; i++)
         {
            var trackData = _tdList[i];
            double seconds = 0;
            List<string> row = new List<string>();
            if (trackData != null && trackData.CurrentTrack != null && trackData.Trackee.IsCompetitor)
            {
               Track track = trackData.CurrentTrack;
               seconds = 0;
               // The leg is reported only once this track has moved past it.
               if (leg < track.Legs.NextLeg)
               {
                  LogTotals lt = track.GetLegTotals(leg);
                  row.Add(trackData.Trackee.Moniker);
                  if (lt != null)
                  {
                     row.Add(TtUtils.LocalizedDistance(lt.Distance).ToString("F0"));
                     row.Add(FormatTime((int)lt.Time.TotalSeconds, true, false));
                     // The adjusted time comes from the trackee's handicap, using the leg time and
                     // the leg's direct distance.
                     TimeSpan ts = trackData.Trackee.CorrectedTime(_tdList.EventData, lt.Time, lt.DirectDistance);
                     row.Add(FormatTime((int)ts.TotalSeconds, true, false));
                     row.Add(lt.PortDeviation.ToString("F0"));
                     row.Add(lt.StbdDeviation.ToString("F0"));
                     row.Add(TtUtils.LocalizedSpeed(lt.VmgKmh).ToString("F2"));
                     row.Add(TtUtils.LocalizedSpeed(lt.SpeedKmh).ToString("F2"));
                     row.Add(TtUtils.LocalizedSpeed(lt.MinSpeedKmh).ToString("F2"));
                     row.Add(TtUtils.LocalizedSpeed(lt.MaxSpeedKmh).ToString("F2"));
                     foreach (StatDictionary.StatDef def in _tdList.CustomStats)
                        row.Add(StatDictionary.FormatValue(def, lt.GetCustomTotal(def.Key)));                     
                     seconds = lt.Time.TotalSeconds;
                     // The longest leg time among reported tracks sets the base of the penalty
                     // applied below.
                     if (seconds > maxSeconds) maxSeconds = seconds;
                  }
               }
            }
            rows.Add(row);

            // Add place ranking in order to sort the rows to be added.
            Result res = _tdList.EventData.GetResult(trackData);
            // The score is the leg time in seconds, which stays 0 when the track has no totals for
            // this leg.
            PlaceRank pr = new PlaceRank(i, seconds, TimeSpan.FromSeconds(seconds), false, res, 1);
            placeRankings.Add(pr);
         }

         // Sort accordingly
         for (int i = 0 ; i < placeRankings.Count ; i++)
         {
            PlaceRank pr = placeRankings[i];
            // Bump up the unfinished with a 1 min penalty in case anyone is still sailing around where the race finished
            if (pr.Score == 0)
            {
               placeRankings[i] = new PlaceRank(pr, maxSeconds + 60.0, pr.Result);
            }
         }
         // Rows are then emitted in the order of the sorted ranks.
         Placings.SortPlaceRanks<PlaceRank>(placeRankings, false, false, 0);
         foreach (PlaceRank pr in placeRankings)
         {
            List<string> row = rows[pr.Index];
            // Only rows with no cells are skipped; a row holding just the moniker, when totals
            // were null, is still added.
            if (row.Count > 0) AddRow(row);
         }
      }
   }
}
