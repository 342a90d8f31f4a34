/*
 * Builds a report that compares each competitor's actual time on every leg and tack with a time
 * predicted from downloaded ORC boat speeds. The constructor checks the wind and track data,
 * queues the indexes of competitors that have an ORC reference, and starts a web lookup for the
 * first of them. Each completion event reports that trackee as one table, removes it from the
 * queue and requests the next, so only one lookup is outstanding at a time. Ready becomes true
 * once the queue empties. ReportTrackee resets the per-trackee total fields, AddTackRow adds to
 * them, and AddTotalsRow writes them out.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
    class ReportOrcPredictedSpeeds : ReportWriter
    {
        private TrackDataList mTdList;
        /// <summary>
        /// Id of the lookup in flight. HandleOrcComplete ignores completions that carry any other
        /// id.
        /// </summary>
        private int mReqId;
        /// <summary>
        /// Running totals for the trackee currently being reported. ReportTrackee resets them,
        /// AddTackRow adds to them and AddTotalsRow reads them.
        /// </summary>
        private double mTotalDist;
        private TimeSpan mTotalTime;
        private TimeSpan mTotalOrcTime;
        private double mRowCount;
        /// <summary>
        /// Queue of mTdList indexes still waiting for a lookup. While a request is outstanding, its
        /// trackee is always at the head.
        /// </summary>
        private List<int> mEligibleTdIxList = new List<int>();
        private WebOrcService mOrcService = new WebOrcService();
        /// <summary>
        /// True until the first record is found. That record creates the report and its headings,
        /// and each later trackee gets a similar table.
        /// </summary>
        private bool mFirst = true;

        #region Initialization

        public ReportOrcPredictedSpeeds(TrackDataList aTdList, IReportFormatter aFormatter)
            : base("ORC Predicted Speeds", aFormatter)
        {
            mTdList = aTdList;
            // Completions arrive through this event, and the handler drives the rest of the report
            // from there.
            mOrcService.RequestCompleteEvent += HandleOrcComplete;

            if (mTdList == null || mTdList.EventData == null || mTdList.Count == 0)
            {
                return;
            }

            EventData lEd = mTdList.EventData;

            mTdList.Start();
            WindData.WindEntry lWe = mTdList.CurrentWind;

            // A value of -1 in either field means the wind is unknown. A predicted speed needs
            // both values, so the report shows only an explanatory message and no lookup is
            // started.
            if (lWe.Bearing == -1 || lWe.SpeedKmh == -1)
            {
                Initialize(lEd, "ORC Predicted Speeds and Times Report for: " + lEd.NameContext, "No Wind Data Available",
                    "This report requires wind direction and speed to be known.  (You can specify wind speed in the Race Editor, Options Tab)");
                return;
            }

            for (Int32 ix = 0; ix < mTdList.Count; ix++)
            {
                Trackee lTrackee = mTdList[ix].Trackee;

                // Only competitors with a non-empty ORC reference can be looked up. They are
                // queued in list order, which sets the order of the tables.
                if (lTrackee.IsCompetitor && !String.IsNullOrEmpty(lTrackee.OrcReference))
                {
                    mEligibleTdIxList.Add(ix);
                }
            }

            if (mEligibleTdIxList.Count == 0)
            {
                Initialize(lEd, "ORC Predicted Speeds and Times Report for: " + lEd.NameContext, "No Data Available",
                    "This report must download ORC predicted boat speeds and to do that needs the ORC Reference number supplied for at least one Track.  See Race Editor - Tracks tab.");
                return;
            }

            // We've passed the easy checks.  Launch the lookup.
            //
            Int32 lTdIx = mEligibleTdIxList[0];
            // The report stays not Ready until the handler has worked through the whole queue.
            mReqId = mOrcService.GetDataByRefNumber(mTdList[lTdIx].Trackee.OrcReference);
            Ready = false;
        }

        // Handler for when a specific trackeeOrcData lookup completes.
        //
        private void HandleOrcComplete(WebCloudConnection aWcc, object aContext)
        {
            // A completion from some other request is ignored and does not advance the queue.
            if (aWcc.Id != mReqId)
            {
                return;
            }

            // A failed request or an unexpected payload skips this trackee but still falls through
            // to the dequeue below, so one bad reference cannot stall the report.
            if (aWcc.StatusCode == HttpStatusCode.OK && aContext is TrackeeOrcData)
            {
                Int32 lTdIx = mEligibleTdIxList[0];
                Trackee lTrackee = mTdList[lTdIx].Trackee;
                TrackeeOrcData lData = aContext as TrackeeOrcData;
                TrackeeOrcRecord lDrcd = lData.RecordForRefNumber(lTrackee.OrcReference);
                // The downloaded data may hold no record for this reference, in which case the
                // trackee is left out.
                if (lDrcd != null)
                {
                    if (mFirst)
                    {
                        mFirst = false;
                        Initialize(mTdList.EventData, "ORC Predicted Speeds and Times Report for: " + mTdList.EventData.NameContext, lTrackee.Name, lTrackee.Details);

                        String lDistHdr = "Distance (" + Settings.DefaultLengthUnitsName + ")";
                        String lSpeedHdr = Settings.DefaultSpeedUnitsName;

                        List<String> lSt1 = new List<String>(new String[] { "Leg", "Tack", lDistHdr, "Bearing", "Bearing to Wind", 
                            "Actual Time", "Actual " + lSpeedHdr, "ORC Time", "ORC " + lSpeedHdr, "Time Diff" });
                        List<String> lSt2 = new List<String>(new String[] { "left", "left", "right", "right", "right", "right",  "right", "right",  "right",  "right" });
                        DefineHeadings(lSt1, lSt2);
                    }
                    else
                    {
                        AddSimilarTable(lTrackee.Name, lTrackee.Details);
                    }

                    ReportTrackee(mTdList[lTdIx], lDrcd);
                }
            }

            // The head is removed whether or not it produced a table.
            mEligibleTdIxList.RemoveAt(0);
            if (mEligibleTdIxList.Count == 0)
            {
                // We've completed.
                //
                Ready = true;
            }
            else
            {
                // Not finished yet, launch another data request.
                //
                Int32 lTdIx = mEligibleTdIxList[0];
                // The new id replaces mReqId, so only this request's completion is accepted.
                mReqId = mOrcService.GetDataByRefNumber(mTdList[lTdIx].Trackee.OrcReference);
            }
        }
        #endregion

        #region ScheduleSummary

        private void ReportTrackee(TrackData aTrkData, TrackeeOrcRecord aOrcRcd)
        {
            Track lTrk = aTrkData.CurrentTrack;
            if (lTrk == null)
            {
                return;
            }

            EventData lEd = mTdList.EventData;
            // With fleets in use, each trackee's fleet may sail its own course.
            String[] lCourse = lEd.DefaultCourse;
            if (lEd.UseFleets)
            {
                lCourse = lEd.GetCourse(aTrkData.Trackee.Fleet);
            }

            Int32 lFirstIx = lTrk.FirstIndex;
            Int32 lLastIx = lTrk.LastIndex;
            // For example, a three-mark course gives five legs.
            Int32 lLegCount = lCourse.Length + 2;     // Add 2 for start and finish legs.
            if (lTrk.Legs != null)
            {
                if (lTrk.Legs.Count > 0)
                {
                    // When legs were detected, reporting starts just after the firstLeg index.
                    // lastLeg is used only when the detected leg count matches the expected
                    // course; otherwise reporting runs to the track's last record.
                    lFirstIx = lTrk.Legs.firstLeg + 1;
                }
                if (lTrk.Legs.Count == lLegCount)
                {
                    lLastIx = lTrk.Legs.lastLeg;
                }
            }

            Int32 lCurrLeg = -1;
            String lCurrName = String.Empty;
            // Tack number within the current leg. It restarts at 1 on each new leg.
            Int32 lReportable = 1;

            mTotalDist = 0;
            mTotalTime = TimeSpan.FromSeconds(0);
            mTotalOrcTime = TimeSpan.FromSeconds(0);
            mRowCount = 0;

            for (Int32 ix = lFirstIx; ix <= lLastIx; ix++)
            {
                LogRecord lRcd = lTrk[ix];
                Int32 lLeg = lTrk.GetLeg(ix);
                LogTotals lRcdTots = lRcd.GetTotals(LogRecord.Total.Cog);
                if (lRcdTots == null)
                {
                    continue;
                }

                // Records with incomplete totals are skipped, except at the last index, so a final
                // partial tack still appears.
                if (!lRcdTots.IsComplete && ix != lLastIx)
                {
                    continue;
                }

                if (lLeg != lCurrLeg)
                {
                    lReportable = 1;
                    lCurrLeg = lLeg;
                    lCurrName = Track.GetLegName(lLegCount, lCurrLeg);
                    // The aspect is appended to the leg name except for FmoWindward events, for
                    // leg 0, and for legs at or beyond the leg count.
                    if (mTdList.EventType != EventData.EventType.FmoWindward && lCurrLeg != 0 && lCurrLeg < lLegCount)
                    {
                        lCurrName += " " + lRcdTots.AspectString();
                    }
                }

                AddTackRow(lCurrName, lReportable, lRcdTots, aOrcRcd);
                lReportable++;
            }

            AddTotalsRow();
        }

        private void AddTackRow(String aLegName, Int32 aTackIx, LogTotals aTackTotals, TrackeeOrcRecord aOrcRcd)
        {
            List<String> lSt = new List<String>();

            lSt.Add(aLegName);

            // This gives labels such as "03 Port". A downwind gybe gets the number only, with no
            // side.
            String lTxt = aTackIx.ToString("00");
            if (aTackTotals.SailingAspect != LogTotals.Aspect.DownwindGybe)
            {
                if (aTackTotals.SailingTack == LogTotals.Tack.Port)
                {
                    lTxt += " Port";
                }
                else
                {
                    lTxt += " Stbd";
                }
            }

            lSt.Add(lTxt);
            lSt.Add(TtUtils.LocalizedDistance(aTackTotals.Distance).ToString("F0"));
            lSt.Add(aTackTotals.Bearing.ToString("F0"));

            WindData.WindEntry lWe = mTdList.CurrentWind;
            // The absolute angle between the wind bearing and the tack bearing. Together with wind
            // speed, it selects the predicted speed.
            Int32 lVeer = Math.Abs(TtMath.Veer(lWe.Bearing, (Int32)aTackTotals.Bearing));
            lSt.Add(lVeer.ToString());

            lSt.Add(FormatTime((Int32)aTackTotals.Time.TotalSeconds, true, false));

            lSt.Add(TtUtils.LocalizedSpeed(aTackTotals.SpeedKmh).ToString("F2"));

            Double lOrcSpeed = aOrcRcd.GetPredictedSpeedKmh(lWe.SpeedKmh, lVeer);

            // Distance times 3.6 divided by a speed in km/h gives seconds when the distance is in
            // metres. For example, 1000 at 18 km/h gives 3600 / 18 = 200 s.
            TimeSpan lOrcTime = TimeSpan.FromSeconds((aTackTotals.Distance * 3.6) / lOrcSpeed);

            lSt.Add(FormatTime((Int32)lOrcTime.TotalSeconds, true, false));

            lSt.Add(TtUtils.LocalizedSpeed(lOrcSpeed).ToString("F2"));

            // Actual minus predicted, so the value is positive when the boat was slower than the
            // ORC prediction.
            lSt.Add(FormatTime((Int32)(aTackTotals.Time - lOrcTime).TotalSeconds, true, true));

            AddRow(lSt);
            mRowCount++;

            // These sums feed the TOTAL row for this trackee.
            mTotalDist += aTackTotals.Distance;
            mTotalTime += aTackTotals.Time;
            mTotalOrcTime += lOrcTime;
        }

        private void AddTotalsRow()
        {
            List<String> lSt = new List<String>();

            lSt.Add("TOTAL");

            lSt.Add("");
            lSt.Add(TtUtils.LocalizedDistance(mTotalDist).ToString("F0"));
            lSt.Add("");
            lSt.Add("");
            lSt.Add(FormatTime((Int32)mTotalTime.TotalSeconds, true, false));

            // The average speed is derived from the totals. The cell is left blank when the total
            // time is zero, so there is no division by zero.
            if (mTotalTime.TotalSeconds != 0)
            {
                lSt.Add(TtUtils.LocalizedSpeed(3.6 * mTotalDist / mTotalTime.TotalSeconds).ToString("F2"));
            }
            else
            {
                lSt.Add("");
            }

            lSt.Add(FormatTime((Int32)mTotalOrcTime.TotalSeconds, true, false));

            // The same calculation is applied to the predicted total time.
            if (mTotalOrcTime.TotalSeconds != 0)
            {
                lSt.Add(TtUtils.LocalizedSpeed(3.6 * mTotalDist / mTotalOrcTime.TotalSeconds).ToString("F2"));
            }
            else
            {
                lSt.Add("");
            }

            // Actual minus predicted over the whole track, using the same sign as the tack rows.
            lSt.Add(FormatTime((Int32)(mTotalTime - mTotalOrcTime).TotalSeconds, true, true));

            AddRow(lSt);
        }
        #endregion

    }
}
