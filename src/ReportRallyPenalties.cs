/*
 * Builds the rally penalties report: one table per boat with a non-zero judged penalty, titled by
 * boat name and described by skipper. Each table lists every judged score with its reason, plus a
 * total row when there is more than one. When no boat has a penalty, the report holds only a
 * single table saying so.
 */
using System.Collections.Generic;
using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
	internal class ReportRallyPenalties : ReportWriter
	{
		public ReportRallyPenalties(EventData eventData, IReportFormatter formatter)
			: base("Rally Penalties", formatter)
		{
			// Define first table
			List<string> headings = new List<string>();
			List<string> align = new List<string>();

			headings.AddRange(new string[]
			                  	{
			                  		"Penalty",
			                  		"Reason"
			                  	});

			align.AddRange(new string[]
			               	{
			               		"right", "left"
			               	});

			RallySchedule schedule = eventData.RallySchedule;

			List<RallySchedule.BoatData> boatsWithPenalty = new List<RallySchedule.BoatData>();

			foreach (RallySchedule.BoatData boat in schedule.Boats)
			{
				// Only boats with a non-zero JudgedPenalty get a table.
				if (boat.JudgedPenalty == 0)
				{
					continue;
				}

				boatsWithPenalty.Add(boat);
			}

			if (boatsWithPenalty.Count == 0)
			{
				Initialize(eventData, "Discretionary Penalties for rally: " +
					eventData.NameContext,
					"No penalties imposed",
					"There are no discretionary penalties imposed");
				return;
			}

			// The first boat's names fill the table that Initialize opens; the loop below adds a
			// table for each remaining boat.
			Initialize(eventData, "Discretionary Penalties for rally: " + eventData.NameContext,
				boatsWithPenalty[0].BoatName, boatsWithPenalty[0].SkipperName);
			DefineHeadings(headings, align);

			ReportBoat(boatsWithPenalty[0]);

			for (int boatIx = 1; boatIx < boatsWithPenalty.Count; boatIx++)
			{
				RallySchedule.BoatData boat = boatsWithPenalty[boatIx];
				AddNewTable(boat.BoatName, boat.SkipperName);
				DefineHeadings(headings, align);

				ReportBoat(boat);
			}
		}

		private void ReportBoat(RallySchedule.BoatData boatData)
		{
			double totalPenalty = 0.0;

			foreach (RallyJudgedResult judged in boatData.JudgedResults)
			{
				List<string> row = new List<string>();
				row.Add(judged.Score.ToString("F0", TtMath.NumberFormat));
				row.Add(judged.reason);

				AddRow(row);

				totalPenalty += judged.Score;
			}

			// A total row is added only for two or more results; a single result is already its
			// own total.
			if (boatData.JudgedResults.Count > 1)
			{
				List<string> totalRow = new List<string>();
				totalRow.Add(totalPenalty.ToString("F0", TtMath.NumberFormat));
				totalRow.Add("TOTAL");

				AddRow(totalRow);
			}
		}
	}
}
