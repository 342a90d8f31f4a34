using System;
using System.Collections.Generic;

namespace SelnoRa.Model
{
    public class Placings
    {
        public List<PlaceRank> Rankings { get { throw new NotImplementedException(); } }
        public List<PlaceRank> CorrectedRankings { get { throw new NotImplementedException(); } }
        public List<PlaceRank> StrictRankings { get { throw new NotImplementedException(); } }
        public List<PlaceRank> StrictCorrectedRankings { get { throw new NotImplementedException(); } }
        public double DistanceToFirst(int index) { throw new NotImplementedException(); }
        public static PlaceRank ComputePlaceRank(EventData ed, int tdIx, TrackData td, int trackIndex) { throw new NotImplementedException(); }
        public static PlaceRank ComputeHandicapPlaceRank(PlaceRank scratch, EventData ed, TrackData td, int trackIndex) { throw new NotImplementedException(); }
        public static void SortPlaceRanks<T>(List<T> ranks, bool descending, bool useLaps, int first = 0) where T : PlaceRank { throw new NotImplementedException(); }
        public static T FindPlace<T>(int index, IList<T> ranks) where T : PlaceRank { throw new NotImplementedException(); }
    }

    public class PlaceRank
    {
        public PlaceRank(int index, double score, TimeSpan finishTime, bool finished, Result result, int lapCount = 0) { throw new NotImplementedException(); }
        public PlaceRank(PlaceRank source, double score, Result result) { throw new NotImplementedException(); }
        public int Index { get; }
        public double Score { get; }
        public double RawScore { get; }
        public TimeSpan FinishTime { get; }
        public bool Finished { get; }
        public Result Result { get; }
        public int LapCount { get; }
        public double LapScore { get; }
        public int Place { get; set; }
        public int LapPlace { get; set; }
        public int QualifiedPlace { get; set; }
        public PlaceRank SourceRank { get; }
    }
}
