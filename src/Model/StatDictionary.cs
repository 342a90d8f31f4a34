/*
 * Defines a custom statistic by the key that fixes store its values under and a display name, and
 * turns one value into text; LogTotals.GetCustomTotal yields NaN when no fix has the stat, which
 * shows as a dash.
 */
using System;
using System.Globalization;

namespace SelnoRa.Model
{
    public class StatDictionary
    {
        public class StatDef
        {
            public string Key { get; set; }
            public string LongName { get; set; }
        }

        /// <summary>One decimal, invariant; "-" when there is no value (NaN).</summary>
        public static string FormatValue(StatDef def, double value)
        {
            return double.IsNaN(value) ? "-" : value.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
