/*
 * Builds a version of the rally schedule that shows predicted elapsed times instead of clock
 * times. Each mark cell holds the time for that leg alone, followed by the finish leg and a Total
 * of the whole predicted elapsed time. Headings and the leading boat columns follow the same rules
 * as the clock-time schedule, and TPBearing marks are skipped in both. GetExpectedLegTime gives
 * cumulative times from the boat's start, and WriteScheduleRow subtracts successive values to get
 * each leg.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
	internal class ReportRallyScheduleElapsed : ReportWriter
	{
		private EventData _eventData;

		public ReportRallyScheduleElapsed(EventData eventData, IReportFormatter formatter)
			: base("Rally Schedule Elapsed", formatter)
		{
			_eventData = eventData;

			Initialize(_eventData, "Rally Schedule for: " + _eventData.NameContext +
				" (showing predicted elapsed times)", null,
				"Marks with an '*' have a rule defined.  Times are shown in HH:MM:SS.S format");

			RallySchedule schedule = _eventData.RallySchedule;

			List<string> headings = new List<string>();
			List<string> align = new List<string>();

			headings.Add("Start");
			align.Add("left");

			if (!schedule.GpsNameIsBoatName)
			{
				headings.Add("GPS Name");
				align.Add("left");
			}

			headings.AddRange(new string[]
                 	{
                 		"Boat Name", "Skipper", "Speed (Knots)", "Length (m)"
                 	});
			align.AddRange(new string[]
             	{
             		"left", "left", "right", "right"
             	});

			if (schedule.IsCustomCol1)
			{
				headings.Add(schedule.CustomCol1);
				align.Add("left");
			}
			if (schedule.IsCustomCol2)
			{
				headings.Add(schedule.CustomCol2);
				align.Add("left");
			}

			foreach (string markName in _eventData.DefaultCourse)
			{
				CourseMark courseMark = _eventData.GetMark(markName);
				if (courseMark.Type == CourseMark.MarkType.TPBearing)
				{
					continue;
				}
				string heading = courseMark.Name;
				if (courseMark.RallyRules.Length > 0)
				{
					heading += "*";
				}
				headings.Add(heading);
				align.Add("right");
			}

			headings.Add("Finish");
			align.Add("right");

			// Total is the last column, matched by the final cell that WriteScheduleRow adds.
			headings.Add("Total");
			align.Add("right");

			DefineHeadings(headings, align);

			for (int boatIx = 0; boatIx < schedule.Count; boatIx++)
			{
				WriteScheduleRow(schedule, boatIx);
			}
		}

		private void WriteScheduleRow(RallySchedule schedule, int rowIx)
		{
			List<string> row = new List<string>();

			RallySchedule.BoatData boatData = schedule[rowIx];
			DateTime time = _eventData.StartLocalTime + new TimeSpan(0, 0, 0, boatData.StartOffset);
			row.Add(time.ToString("HH:mm"));

			if (!schedule.GpsNameIsBoatName)
			{
				row.Add(boatData.GpsName);
			}
			row.Add(boatData.BoatName);
			row.Add(boatData.SkipperName);
			row.Add(boatData.SpeedKnots.ToString("F2"));
			row.Add(boatData.LengthMeter.ToString("F1"));

			if (schedule.IsCustomCol1)
			{
				row.Add(boatData.CustomVal1);
			}
			if (schedule.IsCustomCol2)
			{
				row.Add(boatData.CustomVal2);
			}

			// prevTs carries the cumulative time at the previous counted mark; e.g. marks expected
			// at 1:00:00 and 2:30:00 give leg cells 1:00:00 and 1:30:00.
			TimeSpan prevTs = TimeSpan.FromSeconds(0);
			foreach (string markName in _eventData.DefaultCourse)
			{
				CourseMark courseMark = _eventData.GetMark(markName);
				if (courseMark.Type == CourseMark.MarkType.TPBearing)
				{
					continue;
				}
				TimeSpan ts = GetExpectedLegTime(courseMark, ref boatData);
				TimeSpan legTs = ts - prevTs;
				row.Add(FormatRallyTime(legTs));

				// store previous time, for next difference
				prevTs = ts;
			}

			// The finish leg is the finish time less the last mark's time, and the total is the
			// finish time itself.
			TimeSpan finishTs = GetExpectedLegTime(_eventData.Finish, ref boatData);
			row.Add(FormatRallyTime(finishTs - prevTs));     // finish leg
			row.Add(FormatRallyTime(finishTs));				 // final elapsed time (total)

			AddRow(row);
		}

		/// <summary>
		/// Get Expected time in HH:MM:SS.S format
		/// </summary>
		/// <param name="ts"></param>
		/// <returns></returns>
		private string FormatRallyTime(TimeSpan ts)
		{
			if (Settings.Rally.ShowTimeMs)
			{
				// Milliseconds divided by 100 truncate to tenths; e.g. 1:02:03.456 prints as
				// 1:02:03.4.
				return string.Format("{0}:{1:d2}:{2:d2}.{3:d1}",
					(int)ts.TotalHours, ts.Minutes, ts.Seconds, ts.Milliseconds / 100);
			}

			// Rounded to the nearest second, as the clock-time schedule rounds; whole days count
			// as hours.
			ts += TimeSpan.FromSeconds(0.5);
			return string.Format("{0}:{1:d2}:{2:d2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);

		}

		/// <summary>
		/// Get the expected elapsed time at this mark
		/// </summary>
		/// <param name="mark"></param>
		/// <param name="boatData"></param>
		/// <returns></returns>
		private TimeSpan GetExpectedLegTime(CourseMark mark, ref RallySchedule.BoatData boatData)
		{
			RallyResults results = _eventData.RallyResults;

			double kmh = TtMath.SpeedKmh(boatData.SpeedKnots);
			// Zero speed gives zero at every mark, so all leg and total cells read 0:00:00 instead
			// of being blank as in the clock-time schedule.
			if (kmh == 0)
			{
				return TimeSpan.FromSeconds(0);
			}

			// No start time or offset is added, so the value is elapsed from the boat's own start.
			TimeSpan ts = results.GetExpectedTime(mark, kmh);
			return ts;
		}
	}
}
