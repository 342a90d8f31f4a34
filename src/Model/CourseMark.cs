using System;
using System.Collections.Generic;

namespace SelnoRa.Model
{
    public class CourseMark
    {
        public enum MarkType { Rounding, Gate, TPBearing }

        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public MarkType Type { get; set; }
        public bool IsLaid { get; set; }
        public virtual void Lay(double lat, double lon) { throw new NotImplementedException(); }
        public RallyRule[] RallyRules { get; set; } = new RallyRule[0];
    }

    public class GateMark : CourseMark
    {
        public CourseMark GateA { get; set; }
        public CourseMark GateB { get; set; }
        public static bool IsGateMark(string name) { throw new NotImplementedException(); }
    }

    public class RallyRule
    {
        public string Desc { get; set; }
    }

    public class LandMarks
    {
    }
}
