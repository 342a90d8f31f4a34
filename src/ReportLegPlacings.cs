/*
 * Builds the scratch leg placings report for a race: one row per boat in finishing order, with
 * overall place and time followed by a place and cumulative time for each leg. Without fleets it
 * writes a single table over the default course. With fleets it writes one table per fleet, each
 * with leg columns sized to that fleet's course.
 */
using System;
using System.Collections.Generic;

using SelnoRa.Framework;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
	internal class ReportLegPlacings : ReportWriter
	{
		private TrackDataList _tdList;

		public ReportLegPlacings(TrackDataList tdList, IReportFormatter formatter)
			: base("Scratch Leg Placings", formatter)
		{
			_tdList = tdList;
			// Returns before Initialize when there is no race data, so this class adds no headings
			// or rows.
			if (_tdList == null || _tdList.EventData == null ||
				!_tdList.IsRaceEvent)
			{
				return;
			}

			EventData ed = _tdList.EventData;
			string[] fleetArray = ed.GetFleetsIfInUse();
			string firstFleet = fleetArray.Length == 0 ? "" : fleetArray[0];
			string fleetDescription = firstFleet.Length == 0 ? "" : "Fleet " + firstFleet;

			Initialize(ed, "Scratch Leg Placings for: " + ed.NameContext, fleetDescription,
				"Times in () are estimated");

			List<string> headings = new List<string>(new string[]
				{
					"Name", "Details", "Place", "Time"
				});
			List<string> align = new List<string>(new string[]
				{
					"left", "left", "right", "right"
				});

			// Without fleets, use the default course
			if (fleetArray.Length == 0)
			{
				string[] defCourse = ed.DefaultCourse;
				// The <= bound gives one more leg than course marks, the last running to the
				// finish; e.g. a three-mark course yields Leg 1 to Leg 4 columns, matching
				// legCount in ReportPlaces.
				for (int i = 0; i <= defCourse.Length; i++)
				{
					string legLabel = "Leg " + (i + 1).ToString();
					headings.Add(legLabel + " Place");
					headings.Add(legLabel + " Time");
				}

				DefineHeadings(headings, align);

				ReportPlaces(firstFleet, defCourse);
				return;
			}

			for (int fleetIx = 0; fleetIx < fleetArray.Length; fleetIx++)
			{
				string[] course = ed.GetCourse(fleetArray[fleetIx]);

				List<string> fleetHeadings = new List<string>(headings);

				for (int i = 0; i <= course.Length; i++)
				{
					string legLabel = "Leg " + (i + 1).ToString();
					fleetHeadings.Add(legLabel + " Place");
					fleetHeadings.Add(legLabel + " Time");
				}

				// The first fleet fills the table opened by Initialize; each later fleet opens its
				// own titled table.
				if (fleetIx > 0)
				{
					AddNewTable("Fleet " + fleetArray[fleetIx], "");
				}

				DefineHeadings(fleetHeadings, align);

				ReportPlaces(fleetArray[fleetIx], course);
			}
		}

		void ReportPlaces(string fleet, string[] course)
		{
			List<PlaceRank> finalPlaces = SortedFinishTimes(_tdList, fleet);
			foreach (PlaceRank place in finalPlaces)
			{
				int ix = place.Index;
				TrackData trkData = _tdList[ix];
				// Skips boats outside this fleet; an empty fleet name is passed when no fleets are
				// in use.
				if (trkData == null || !trkData.InFleet(_tdList.EventData, fleet))
				{
					continue;
				}

				List<string> row = new List<string>();
				row.Add(trkData.Trackee.Name);
				row.Add(trkData.Trackee.Details);
				row.Add(place.Place.ToString());
				row.Add(FormatTime((int)place.FinishTime.TotalSeconds, place.Finished, false));
				Track trk = trkData.CurrentTrack;

				// The last leg uses the final placings
				int legCount = course.Length + 1;

				// Stops at the track's recorded legs, so boats that have not reached later legs
				// get shorter rows.
				for (int i = 1; i <= trk.Legs.Count && i <= legCount; i++)
				{
					// Intermediate legs use cumulative leg times, while the last leg reuses
					// finalPlaces.
					List<PlaceRank> legTimePlacings = (i < legCount) ?
						CumalativeLegTimes(_tdList, fleet, i) : finalPlaces;
					// A null from FindPlace, when the boat has no entry for that leg, shows as two
					// dashes.
					PlaceRank legPlace = Placings.FindPlace(ix, legTimePlacings);
					if (legPlace != null)
					{
						row.Add(legPlace.Place.ToString());
						row.Add(FormatTime((int)legPlace.Score, legPlace.Finished, false));
					}
					else
					{
						row.Add("-");
						row.Add("-");
					}
				}

				AddRow(row);
			}
		}
	}
}
