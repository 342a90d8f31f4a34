using System;

namespace SelnoRa.Model
{
    public enum ResultCode { Finished, DNF, DNS, DSQ, RET, OCS }

    public static class ResultCodeText
    {
        /// <summary>"" for a finish, else the code's name, e.g. "DNF".</summary>
        public static string String(this ResultCode code)
        {
            return code == ResultCode.Finished ? "" : code.ToString();
        }
    }

    /// <summary>
    /// A boat's result: its code and a time penalty in seconds added to its elapsed time.
    /// </summary>
    public class Result
    {
        public Result() : this(ResultCode.Finished, 0.0) { }

        public Result(ResultCode code, double penaltySeconds)
        {
            Code = code;
            PenaltySeconds = penaltySeconds;
        }

        public ResultCode Code { get; private set; }
        public double PenaltySeconds { get; private set; }
        public bool IsFinish { get { return Code == ResultCode.Finished; } }

        public Result WithoutAdjustments()
        {
            return new Result(Code, 0.0);
        }
    }
}
