using System;
using System.Collections.Generic;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
	/// <summary>
	/// Writes one tack table per boat, with one row for each completed tack total on each leg.
	/// </summary>
	internal class ReportTacksTable : ReportWriter
	{
		private TrackDataList _tdList;

		public ReportTacksTable(TrackDataList tdList, IReportFormatter formatter)
			: base("Tacks Summary", formatter)
		{
			_tdList = tdList;
			// With no boats or no event data the base report is never initialized, so no tables
			// are produced.
			if (_tdList == null || _tdList.EventData == null || _tdList.Count == 0)
			{
				return;
			}

			EventData eventData = _tdList.EventData;

			TrackData td = _tdList[0];

			// The first boat's table is made by Initialize itself; the boats after it get theirs
			// from AddSimilarTable.
			Initialize(eventData, "Tacks Summary for: " + eventData.NameContext,
				td.Trackee.Name, td.Trackee.Details);

			// Add the column headings for the detail tables
			// We'll fill in the column names with the custom columns as well.
			string distance = "Distance (" + Settings.DefaultLengthUnitsName + ")";
			string speed = Settings.DefaultSpeedUnitsName;
			string minimum = "Min " + speed;
			string maximum = "Max " + speed;
			List<string> headings = new List<string>(new string[]
			    {
					"Leg", "Tack", distance, "Time", "Deviation", "Bearing", "VMG Wind",
					"VMG Course", speed, minimum, maximum
				});
			List<string> align = new List<string>(new string[]
				{
					"left", "left", "right", "right", "right", "right", "right",
					"right", "right", "right", "right"
				});

			// Custom stat columns go after the fixed eleven, in the same order that AddTackRow
			// writes their values.
			foreach (StatDictionary.StatDef def in _tdList.CustomStats)
			{
				headings.Add(def.LongName);
				align.Add("right");
			}

			DefineHeadings(headings, align);

			// For each boat - create an entry
			int legCount = 0;

			// Get max leg count, so all boats will show leg- count
			int boatIx;
			// Finds the largest NextLeg across all boats so that leg names are worked out against
			// one shared count.
			for (boatIx = 0; boatIx < _tdList.Count; boatIx++)
			{
				if (_tdList[boatIx].CurrentTrack == null)
				{
					continue;
				}

				if (_tdList[boatIx].CurrentTrack.Legs.NextLeg > legCount)
				{
					legCount = _tdList[boatIx].CurrentTrack.Legs.NextLeg;
				}
			}

			ReportTrackee(td, legCount);
			for (boatIx = 1; boatIx < _tdList.Count; boatIx++)
			{
				td = _tdList[boatIx];

				// Each boat gets it's own table
				AddSimilarTable(td.Trackee.Name, td.Trackee.Details);

				ReportTrackee(td, legCount);
			}
		}

		private void ReportTrackee(TrackData trkData, int legCount)
		{
			if (!trkData.Trackee.IsCompetitor)
			{
				return;
			}

			Track trk = trkData.CurrentTrack;
			if (trk == null)
			{
				return;
			}

			int trackFirst = trk.FirstIndex;
			int trackLast = trk.LastIndex;
			// When legs are defined, the rows begin one record after firstLeg and end at lastLeg,
			// not at the ends of the track.
			if (trk.Legs != null && trk.Legs.NextLeg > 1)
			{
				trackFirst = trk.Legs.firstLeg + 1;
				trackLast = trk.Legs.lastLeg;
			}

			int prevLeg = -1;
			string legName = string.Empty;
			int tackIx = 1;
			for (int idx = trackFirst; idx <= trackLast; idx++)
			{
				LogRecord rec = trk[idx];
				int leg = trk.GetLeg(idx);
				LogTotals totals = rec.GetTotals(LogRecord.Total.LegTack);
				if (totals == null)
				{
					continue;
				}

				// Incomplete totals are only used for the last record
				if (!totals.IsComplete && idx != trackLast)
				{
					continue;
				}

				if (leg != prevLeg)
				{
					tackIx = 1; // new leg, start counting tacks
					prevLeg = leg;
					legName = Track.GetLegName(legCount, prevLeg);

					// Add aspect name to leg, except for rallies, the start and the last leg
					if (_tdList.EventType != EventData.EventType.Rally
						&& prevLeg != 0 && prevLeg < legCount)
					{
						legName += " " + totals.AspectString();
					}
				}

				AddTackRow(legName, tackIx, totals);
				tackIx++;
			}
		}

		/// <summary>
		/// Add a tack row to a report.
		/// </summary>
		private void AddTackRow(string legName, int tackIx, LogTotals tackTotals)
		{
			List<string> rowItems = new List<string>();

			rowItems.Add(legName);

			// Tack number.
			string tackColValue = tackIx.ToString("00");
			rowItems.Add(tackColValue);

			rowItems.Add(TtUtils.LocalizedDistance(tackTotals.Distance).ToString("F0"));
			rowItems.Add(FormatTime((int)tackTotals.Time.TotalSeconds, true, false));

			if (tackTotals.SailingTack == LogTotals.Tack.Port)
			{
				if (tackTotals.SailingAspect != LogTotals.Aspect.Reach)
				{
					// The tack number gets a Port or Stbd suffix except on a reach, where the tack
					// is not marked.
					rowItems[1] = tackColValue + " Port";
				}
				rowItems.Add(tackTotals.PortDeviation.ToString("F0"));
			}
			else
			{
				if (tackTotals.SailingAspect != LogTotals.Aspect.Reach)
				{
					rowItems[1] = tackColValue + " Stbd";
				}
				rowItems.Add(tackTotals.StbdDeviation.ToString("F0"));
			}

			rowItems.Add(tackTotals.Bearing.ToString("F0"));

			// Add 'up-speed' speed, made good towards the wind.
			WindData.WindEntry wind = _tdList.CurrentWind;
			// A wind bearing of -1 means unknown, so VMG to the wind shows "?".
			if (wind.Bearing == -1)
			{
				rowItems.Add("?");
			}
			else
			{
				double veer = TtMath.Veer(tackTotals.Bearing, wind.Bearing);
				// Abs makes VMG downwind positive too, so the column shows how fast the boat
				// closes on the wind line either way.
				double upspeed = Math.Abs(TtMath.Vmg(tackTotals.SpeedKmh, veer));

				rowItems.Add(TtUtils.LocalizedSpeed(upspeed).ToString("F2"));
			}
			rowItems.Add(TtUtils.LocalizedSpeed(tackTotals.VmgKmh).ToString("F2"));
			rowItems.Add(TtUtils.LocalizedSpeed(tackTotals.SpeedKmh).ToString("F2"));
			rowItems.Add(TtUtils.LocalizedSpeed(tackTotals.MinSpeedKmh).ToString("F2"));
			rowItems.Add(TtUtils.LocalizedSpeed(tackTotals.MaxSpeedKmh).ToString("F2"));

			// Custom Stats (if any);
			foreach (StatDictionary.StatDef def in _tdList.CustomStats)
			{
				rowItems.Add(StatDictionary.FormatValue(def, tackTotals.GetCustomTotal(def.Key)));
			}

			// Add row to report
			AddRow(rowItems);
		}
	}
}
