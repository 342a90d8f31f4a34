using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoRa.Model
{
    /// <summary>A fleet's scratch and corrected rankings at one moment, each also in a strict form.</summary>
    public class Placings
    {
        private readonly TrackDataList _list;
        private readonly string _fleet;
        /// <summary>Each boat's fix at the moment, by boat index.</summary>
        private readonly Dictionary<int, int> _trackIndexes = new Dictionary<int, int>();
        private List<PlaceRank> _rankings, _correctedRankings, _strictRankings, _strictCorrectedRankings;

        internal Placings(TrackDataList list, string fleet, DateTime utc)
        {
            _list = list;
            _fleet = fleet;
            for (int i = 0; i < list.Count; i++)
            {
                TrackData td = list[i];
                if (td != null && td.InFleet(list.EventData, fleet))
                    _trackIndexes[i] = td.IsActive ? td.CurrentTrack.IndexAt(utc) : -1;
            }
        }

        public List<PlaceRank> Rankings { get { if (_rankings == null) Rank(false, out _rankings, out _correctedRankings); return _rankings; } }
        public List<PlaceRank> CorrectedRankings { get { if (_rankings == null) Rank(false, out _rankings, out _correctedRankings); return _correctedRankings; } }
        public List<PlaceRank> StrictRankings { get { if (_strictRankings == null) Rank(true, out _strictRankings, out _strictCorrectedRankings); return _strictRankings; } }
        public List<PlaceRank> StrictCorrectedRankings { get { if (_strictRankings == null) Rank(true, out _strictRankings, out _strictCorrectedRankings); return _strictCorrectedRankings; } }

        /// <summary>Course metres the boat is behind the scratch leader.</summary>
        public double DistanceToFirst(int index)
        {
            List<PlaceRank> ranks = Rankings;
            if (ranks.Count == 0 || _trackIndexes[index] < 0 || _trackIndexes[ranks[0].Index] < 0)
                return 0;
            return Math.Max(0, DistanceToFinish(index) - DistanceToFinish(ranks[0].Index));
        }

        /// <summary>
        /// Scratch rank at a fix: elapsed seconds (finished: the finish time plus the result's
        /// penalty; else the predicted finish time), the result and the laps done by then.
        /// </summary>
        public static PlaceRank ComputePlaceRank(EventData ed, int tdIx, TrackData td, int trackIndex)
        {
            Result result = ed.GetResult(td) ?? new Result();
            int legsDone = td.IsActive ? td.CurrentTrack.GetLeg(trackIndex) : 0;
            bool finished = td.FinishBoundary(legsDone) >= 0;
            TimeSpan finishTime = td.PredictedFinishTime(trackIndex, ed);
            double score = finishTime.TotalSeconds + (finished ? result.PenaltySeconds : 0);
            return new PlaceRank(tdIx, score, finishTime, finished, result, td.LapsDone(legsDone, ed));
        }

        /// <summary>The scratch rank's score corrected by the boat's handicap over the course distance.</summary>
        public static PlaceRank ComputeHandicapPlaceRank(PlaceRank scratch, EventData ed, TrackData td, int trackIndex)
        {
            double metres = Trackee.HandicapUsesDistance(ed.HandicapMode) ? ed.DistanceToFinishFromEndOfLeg(0, td.CurrentTrack) : 0;
            TimeSpan corrected = td.Trackee.CorrectedTime(ed, TimeSpan.FromSeconds(scratch.Score), metres);
            return new PlaceRank(scratch, corrected.TotalSeconds, scratch.Result);
        }

        /// <summary>
        /// Sorts the ranks from index first on (by laps, more first, when useLaps; then by score)
        /// and numbers them from first + 1: Place, LapPlace (by score a lap when useLaps) and
        /// QualifiedPlace (boats + 1 for a result that is not a finish).
        /// </summary>
        public static void SortPlaceRanks<T>(List<T> ranks, bool descending, bool useLaps, int first = 0) where T : PlaceRank
        {
            int sign = descending ? -1 : 1;
            ranks.Sort(first, ranks.Count - first, Comparer<T>.Create((a, b) =>
                useLaps && a.LapCount != b.LapCount ? b.LapCount.CompareTo(a.LapCount) : sign * a.Score.CompareTo(b.Score)));
            List<T> byLapScore = useLaps ? ranks.Skip(first).OrderBy(r => sign * r.LapScore).ToList() : null;
            for (int i = first; i < ranks.Count; i++)
            {
                T r = ranks[i];
                r.Place = i + 1;
                r.LapPlace = useLaps ? first + byLapScore.IndexOf(r) + 1 : r.Place;
                r.QualifiedPlace = r.Result == null || r.Result.IsFinish ? r.Place : ranks.Count + 1;
            }
        }

        public static T FindPlace<T>(int index, IList<T> ranks) where T : PlaceRank
        {
            return ranks.FirstOrDefault(r => r.Index == index);
        }

        /// <summary>Builds both rankings; strict ones put boats whose result is not a finish last.</summary>
        private void Rank(bool strict, out List<PlaceRank> scratch, out List<PlaceRank> corrected)
        {
            EventData ed = _list.EventData;
            bool useLaps = ed.Type == EventData.EventType.Training;
            scratch = new List<PlaceRank>();
            corrected = new List<PlaceRank>();
            foreach (var entry in _trackIndexes)
            {
                TrackData td = _list[entry.Key];
                PlaceRank pr = ComputePlaceRank(ed, entry.Key, td, entry.Value);
                scratch.Add(pr);
                corrected.Add(ComputeHandicapPlaceRank(pr, ed, td, entry.Value));
            }
            SortStrict(scratch, strict, useLaps);
            SortStrict(corrected, strict, useLaps);
        }

        private static void SortStrict(List<PlaceRank> ranks, bool strict, bool useLaps)
        {
            if (!strict)
            {
                SortPlaceRanks(ranks, false, useLaps);
                return;
            }
            List<PlaceRank> finishes = ranks.Where(r => r.Result.IsFinish).ToList();
            SortPlaceRanks(finishes, false, useLaps);
            List<PlaceRank> others = ranks.Where(r => !r.Result.IsFinish).ToList();
            ranks.Clear();
            ranks.AddRange(finishes);
            ranks.AddRange(others);
            SortPlaceRanks(ranks, false, useLaps, finishes.Count);
        }

        private double DistanceToFinish(int index)
        {
            return _list[index].CurrentTrack[_trackIndexes[index]].DistanceToFinish;
        }
    }

    public class PlaceRank
    {
        public PlaceRank(int index, double score, TimeSpan finishTime, bool finished, Result result, int lapCount = 0)
        {
            Index = index;
            Score = score;
            FinishTime = finishTime;
            Finished = finished;
            Result = result;
            LapCount = lapCount;
            SourceRank = this;
        }

        /// <summary>A rank made from another (e.g. a handicap rank from the scratch one) with a new score.</summary>
        public PlaceRank(PlaceRank source, double score, Result result)
            : this(source.Index, score, source.FinishTime, source.Finished, result, source.LapCount)
        {
            SourceRank = source;
        }

        public int Index { get; }
        /// <summary>Seconds ranked on.</summary>
        public double Score { get; }
        /// <summary>The score without the result's penalty (a penalty counts only for a finish).</summary>
        public double RawScore { get { return Finished && Result != null ? Score - Result.PenaltySeconds : Score; } }
        public TimeSpan FinishTime { get; }
        public bool Finished { get; }
        public Result Result { get; }
        public int LapCount { get; }
        /// <summary>The score a lap.</summary>
        public double LapScore { get { return Score / Math.Max(1, LapCount); } }
        public int Place { get; set; }
        public int LapPlace { get; set; }
        public int QualifiedPlace { get; set; }
        public PlaceRank SourceRank { get; }
    }
}
