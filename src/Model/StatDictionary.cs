using System;

namespace SelnoRa.Model
{
    public class StatDictionary
    {
        public class StatDef
        {
            public string Key { get; set; }
            public string LongName { get; set; }
        }

        public static string FormatValue(StatDef def, double value) { throw new NotImplementedException(); }
    }
}
