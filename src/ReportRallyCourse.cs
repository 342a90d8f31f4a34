/*
 * Builds a rally course table: a start row, a row for each turning mark of the default course,
 * optional gate rows, and a finish row. Each row carries leg and cumulative distances in the rally
 * length units, plus true and magnetic bearings. RallyResults supplies a cumulative distance per
 * mark after ComputeDistances, so each leg is the difference from the last turning mark reported.
 * Bearings run from the previous turning mark, which only the start and the turning marks update.
 */
using System;
using System.Collections.Generic;
using SelnoRa.Framework;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    class ReportRallyCourse : ReportWriter
    {
        private bool _showGates = false;

        # region Constructors

        /// <summary>
        /// Initialize and DefineHeadings come before any AddRow, and ComputeDistances runs before
        /// any GetDistance call.
        /// </summary>
        public ReportRallyCourse( EventData eventData, 
                                  bool showGates,
                                  IReportFormatter formatter) : base("Rally Course", formatter)
        {
            // Preliminaries
            Initialize(eventData, "Rally Course for: " + eventData.NameContext, null, null);
            _showGates = showGates;

            // Get rally results
            RallyResults rallyResults = eventData.RallyResults;
            rallyResults.ComputeDistances();

            List<string> headings = new List<string>();
            List<string> alignments = new List<string>();

            headings.AddRange(new string[]{"Course",
                                           "Rules",
                                           "Leg Distance (" + Settings.Rally.LengthUnitsName + ")",  
                                           "Leg Bearing (True)",
                                           "Leg Bearing (Mag)",
                                           "Cum. Distance (" + Settings.Rally.LengthUnitsName + ")",  
                                           "Latitude",
                                           "Longitude"}); 
            alignments.AddRange(new string[] { "left", "left", "right", "right", "right", "right", "left", "left" });
            
            // Define table headings and alignments
            DefineHeadings(headings, alignments);

            // Process course marks
            CourseMark prevTurnMark = null;

            CourseMark mark = eventData.Start;
            // When the course opens with a gate, the start row leaves its distance cells blank
            // instead of 0, and the first gate shown is labelled as the start gate.
            bool firstIsGate = (eventData.DefaultCourse.Length > 0) && GateMark.IsGateMark(eventData.DefaultCourse[0]);

            List<string> aRow = new List<string>();

            // Start
            if (mark != null)
            {
                // With no start mark, prevTurnMark stays null, so no turning mark or finish row is
                // reported and only gates can appear.
                aRow.Add("Start");
                aRow.Add(RuleString(mark));
                aRow.Add(firstIsGate ? "" : "0");
                aRow.Add("");
                aRow.Add("");
                aRow.Add(firstIsGate ? "" : "0");
                aRow.Add(Framework.TtMath.FormatLatitudeForReport(mark.Lat));
                aRow.Add(Framework.TtMath.FormatLongitudeForReport(mark.Lon));

                prevTurnMark = mark;
                AddRow(aRow);
            }

            double prevDistance = 0;
            bool first = true;

            // Each course mark
            foreach (string s in eventData.DefaultCourse)
            {
                mark = eventData.GetMark(s); 
                // Course names that GetMark cannot resolve are skipped.
                if (mark != null)
                {
                    // If a gate, just report it - no bearing info
                    if (mark.Type == CourseMark.MarkType.Gate)
                    {
                        // Gate rows leave prevDistance and prevTurnMark untouched. With a turn at
                        // 2000 m, a gate at 3500 m and the next turn at 5000 m, the gate leg is
                        // 1500 m and the next turn's leg is 3000 m, measured from the first turn.
                        if (_showGates)
                        {
                            GateMark gateMark = mark as GateMark;
                            double distance = rallyResults.GetDistance(gateMark);

                            string desc = "Gate " + gateMark.Name;
                            if (firstIsGate)
                            {
                                if (first)
                                {
                                    desc = "Start Gate " + gateMark.Name;
                                }
                            }
                            // Cleared after the first gate that is reported, so only that gate can
                            // get the start label.
                            first = false;

                            aRow = new List<string>();

                            aRow.Add(desc);
                            aRow.Add(RuleString(gateMark));
                            aRow.Add(Settings.Rally.LengthFromMeter(distance - prevDistance).ToString("F3"));
                            aRow.Add("");
                            aRow.Add("");
                            aRow.Add(Settings.Rally.LengthFromMeter(distance).ToString("F3"));
                            aRow.Add("");
                            aRow.Add("");

                            AddRow(aRow);
                        }
                    }

                    // Else if previous turning mark exists, report a computed leg
                    else if (prevTurnMark != null)
                    {
                        double distance = rallyResults.GetDistance(mark);
                        double bearingTrue = SelnoRa.Framework.TtMath.ComputeAngle(prevTurnMark.Lat, prevTurnMark.Lon, mark.Lat, mark.Lon);

                        aRow = new List<string>();

                        aRow.Add("Turn " + mark.Name);
                        aRow.Add(RuleString(mark));
                        aRow.Add(Settings.Rally.LengthFromMeter(distance - prevDistance).ToString("F3"));
                        aRow.Add(bearingTrue.ToString("F1"));
                        // A declination of exactly 0 is shown as N/A; otherwise the magnetic
                        // bearing is the true bearing less the declination, so 90.0 with 12.5
                        // gives 77.5.
                        if (eventData.MagneticDeclination == 0)
                        {
                            aRow.Add("N/A");
                        }
                        else
                        {
                            aRow.Add(SelnoRa.Framework.TtMath.AddAngles(bearingTrue, -eventData.MagneticDeclination).ToString("F1"));
                        }
                        aRow.Add(Settings.Rally.LengthFromMeter(distance).ToString("F3"));
                        aRow.Add(Framework.TtMath.FormatLatitudeForReport(mark.Lat));
                        aRow.Add(Framework.TtMath.FormatLongitudeForReport(mark.Lon));

                        // This turn's cumulative distance becomes the base for the next leg.
                        prevDistance = distance;

                        AddRow(aRow);

                        prevTurnMark = mark;
                    }
                }
            }

            // Finish
            CourseMark finishMark = eventData.Finish;
            // Like a turning mark, the finish is reported only after a turning mark or the start.
            if (finishMark != null && prevTurnMark != null)
            {
                // The finish row leaves its rules cell empty and measures its leg and bearing from
                // the last turning mark, or from the start if no turn was reported.
                double distance = rallyResults.GetDistance(finishMark);
                double bearingTrue = SelnoRa.Framework.TtMath.ComputeAngle(prevTurnMark.Lat, prevTurnMark.Lon, finishMark.Lat, finishMark.Lon);
  
                aRow = new List<string>();

                aRow.Add("Finish");
                aRow.Add("");
                aRow.Add(Settings.Rally.LengthFromMeter(distance - prevDistance).ToString("F3"));
                aRow.Add(bearingTrue.ToString("F1"));
                if (eventData.MagneticDeclination == 0)
                {
                    aRow.Add("N/A");
                }
                else
                {
                    aRow.Add(SelnoRa.Framework.TtMath.AddAngles(bearingTrue, -eventData.MagneticDeclination).ToString("F1"));
                }
                aRow.Add(Settings.Rally.LengthFromMeter(distance).ToString("F3"));
                aRow.Add(Framework.TtMath.FormatLatitudeForReport(finishMark.Lat));
                aRow.Add(Framework.TtMath.FormatLongitudeForReport(finishMark.Lon));
            
                AddRow(aRow);
            }
        }

        #endregion
      
        #region Privates

        /// <summary>
        /// Return a string descrbing the mark's rally rule (if any)
        /// </summary>
        private static string RuleString( CourseMark mark)
        {
            string s = "";
            
            // Joins each rule's Desc with ", ", so rules "A" and "B" give "A, B"; a mark with no
            // rules gives an empty string.
            bool first = true;
            foreach( RallyRule rule in mark.RallyRules)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    s += ", ";
                }
                s += rule.Desc;
            }

            return s;
        }
        
        #endregion
    }
}
