/*
 * Builds the rally start schedule: one row per boat with its start time, names, speed and length,
 * optional GPS name and custom columns, then the expected clock time at each course mark and at
 * the finish. Marks of type TPBearing are skipped both in the headings and in each row, which
 * keeps cells aligned with their columns. Expected times come from RallyResults.GetExpectedTime at
 * the boat's speed, added to the event start plus the boat's start offset.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    internal class ReportRallySchedule : ReportWriter
    {
        private EventData _eventData;

        public ReportRallySchedule(EventData eventData, IReportFormatter formatter)
			: base("Rally Schedule", formatter)
        {
            _eventData = eventData;

            // A null table title leaves the first table untitled.
            Initialize(_eventData, "Rally Schedule for: " + _eventData.NameContext, null,
                       "Marks with an '*' have a rule defined");

            RallySchedule schedule = _eventData.RallySchedule;

            List<string> headings = new List<string>();
            List<string> align = new List<string>();

            headings.Add("Start");
            align.Add("left");

            // The GPS Name column appears only when it differs from the boat name;
            // WriteScheduleRow checks the same flag so rows match the headings.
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
            // StartOffset is in seconds, the fourth TimeSpan argument; e.g. an offset of 900 gives
            // a start 15 minutes after the event start, shown to the minute.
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

            foreach (string markName in _eventData.DefaultCourse)
            {
                CourseMark courseMark = _eventData.GetMark(markName);
                if (courseMark.Type == CourseMark.MarkType.TPBearing)
                {
                    continue;
                }
                // boatData goes by ref, but GetExpectedTimeValue only reads it.
                row.Add(GetExpectedTimeValue(courseMark, ref boatData));
            }

            // The finish cell is added after the marks to match the Finish heading.
            row.Add(GetExpectedTimeValue(_eventData.Finish, ref boatData));

            AddRow(row);
        }

        private string GetExpectedTimeValue(CourseMark mark, ref RallySchedule.BoatData boatData)
        {
            RallyResults results = _eventData.RallyResults;

            double kmh = TtMath.SpeedKmh(boatData.SpeedKnots);
            string expected = string.Empty;
            // A zero speed skips the estimate and leaves the cell empty.
            if (kmh != 0)
            {
                TimeSpan ts = results.GetExpectedTime(mark, kmh);
                // The three-argument TimeSpan is hours, minutes and seconds, so StartOffset is
                // again counted in seconds.
                DateTime time = _eventData.StartLocalTime + new TimeSpan(0, 0, boatData.StartOffset) + ts;
                if (Settings.Rally.ShowTimeMs)
                {
					// With ShowTimeMs the time keeps hundredths, e.g. 10:15:29.63.
					expected = time.ToString("HH:mm:ss.ff");
                }
                else
                {
					// Adding half a second before a format that drops the fraction rounds to the
					// nearest second; e.g. 10:15:29.6 shows as 10:15:30.
					expected = time.AddSeconds(0.5).ToString("HH:mm:ss");
                }
            }
            return expected;
        }
    }
}
