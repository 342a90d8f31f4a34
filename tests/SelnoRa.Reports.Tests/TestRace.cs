using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using SelnoRa.Model;

namespace SelnoRa.Reports.Tests
{
    /// <summary>
    /// A small race in the XML race form, loaded into a TrackDataList.
    ///
    /// Geometry: everything lies on the meridian lon -1.3 (y = metres north of lat 50.8), so
    /// distances are exact. Start and finish lines both span x -50..+50 m at y = 0 ("StartBoat"
    /// east, "StartPin" west; "FinishBoat", "FinishPin"), mark A at y = 1000, mark B at y = 500.
    /// Course "A B": start -> A 1000 m -> B 500 m -> finish 500 m = 2000 m. Event start
    /// 2026-12-14T10:00:00Z (Start), Race, InSequence, handicap tcc (or as asked).
    /// Each boat sails at one speed from the start line at the start time, with a fix every
    /// 100 m (exactly at each mark; no other fix within 50 m of a mark). Elapsed seconds:
    ///   Alpha   4 m/s       tcc 1.0  tod 0       A 250  B 375  finish 500
    ///   Bravo   5 m/s       tcc 1.3  tod 92.137  A 200  B 300  finish 400
    ///   Charlie 2.5 m/s     tcc 0.75 tod 45.837  A 400  B 600  finish 800, result penalty 60 s
    ///   Delta   2000/450.5  tcc 0.9  tod 18.52   A 225.25, last fix 300 m past A at 292.825
    ///           (not finished, result DNF; predicted finish 450.5 at the same speed)
    /// Scratch scores: Bravo 400, Delta 450.5, Alpha 500, Charlie 860.
    /// tcc corrected: Delta 405.45, Alpha 500, Bravo 520, Charlie 645.
    /// rating (tod s/nm * 2000/1852): Alpha 500, Bravo 300.5, Charlie 810.5, Delta 430.5.
    /// fleets: Alpha, Bravo in "Red" (start 10:00); Charlie, Delta in "Blue" (start 10:05, all
    ///   their times 300 s later).
    /// training: Training event; Alpha and Bravo sail A B A B then cross the finish (3000 m:
    ///   Alpha B 375 and 625, finish 750; Bravo B 300 and 500, finish 600; 2 laps), Charlie
    ///   A B finish (1 lap), Delta as above.
    /// stat: custom stat "heel" on every fix: 10 while heading north (and the first fix), 20 heading south.
    /// </summary>
    internal static class TestRace
    {
        internal static readonly DateTime Start = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
        internal const double MetresPerDegree = 6371000 * Math.PI / 180;

        private static readonly (string Name, double Speed, string Tcc, string Tod, bool Blue)[] Boats =
        {
            ("Alpha", 4, "1.0", "0", false), ("Bravo", 5, "1.3", "92.137", false),
            ("Charlie", 2.5, "0.75", "45.837", true), ("Delta", 2000 / 450.5, "0.9", "18.52", true)
        };

        internal static TrackDataList Load(bool fleets = false, bool training = false, bool stat = false, string handicap = "tcc")
        {
            return Load(Xml(fleets, training, stat, handicap));
        }

        /// <summary>A list loaded from a race in the race form.</summary>
        internal static TrackDataList Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var list = new TrackDataList();
            list.LoadRace(doc.DocumentElement);
            return list;
        }

        /// <summary>The rows of a report's table, cells joined by "|".</summary>
        internal static string[] Rows(ReportWriter report, int table = 0)
        {
            XmlNode t = ((DesktopReportFormatter)report.Formatter).Document.SelectNodes("//Table")[table];
            return t.SelectNodes("Rows/Row").Cast<XmlNode>()
                .Select(r => string.Join("|", r.SelectNodes("Cell").Cast<XmlNode>().Select(c => c.InnerText))).ToArray();
        }

        internal static string Xml(bool fleets = false, bool training = false, bool stat = false, string handicap = "tcc")
        {
            var sb = new StringBuilder();
            sb.Append("<Race id=\"7\" state=\"0\"><Event type=\"" + (training ? "Training" : "Race") + "\" start=\"" + Utc(Start)
                + "\" span=\"01:30:00\" refLat=\"50.8\" refLon=\"-1.3\" name=\"Test Race\" raceName=\"Test Race\" raceNumber=\"1\""
                + " class=\"J24\" startMode=\"InSequence\" finishAtStart=\"false\" declination=\"0\" handicap=\"" + handicap
                + "\" courseType=\"\" useFleets=\"" + (fleets ? "true" : "false") + "\" windBearing=\"0\" windSpeedKmh=\"18\">");
            sb.Append(Mark("A", 0, 1000) + Mark("B", 0, 500));
            sb.Append("<Start>" + Line("Start") + "</Start><Finish>" + Line("Finish") + "</Finish>");
            sb.Append("<Course fleet=\"\" marks=\"A B\"/>");
            if (fleets)
                sb.Append("<Fleet name=\"Red\" start=\"" + Utc(Start) + "\"/><Fleet name=\"Blue\" start=\"" + Utc(Start.AddSeconds(300)) + "\"/>");
            sb.Append("<Result boat=\"Charlie\" code=\"Finished\" penalty=\"60\"/><Result boat=\"Delta\" code=\"DNF\" penalty=\"0\"/>");
            sb.Append("</Event>");
            if (stat)
                sb.Append("<Stat key=\"heel\" name=\"Heel angle\"/>");
            foreach (var b in Boats)
            {
                double[] route = b.Name == "Delta" ? new double[] { 0, 1000, 700 }
                    : training && b.Name != "Charlie" ? new double[] { 0, 1000, 500, 1000, 500, 0 } : new double[] { 0, 1000, 500, 0 };
                DateTime t0 = Start.AddSeconds(fleets && b.Blue ? 300 : 0);
                sb.Append("<Boat name=\"" + b.Name + "\" details=\"J24 " + b.Name.Length + "\" fleet=\"" + (fleets ? (b.Blue ? "Blue" : "Red") : "")
                    + "\"><Handicap course=\"\" tcc=\"" + b.Tcc + "\" tod=\"" + b.Tod + "\"/>");
                double metres = 0;
                sb.Append(Fix(t0, 0, stat ? 10 : -1));
                for (int i = 1; i < route.Length; i++)
                    for (double y = route[i - 1]; y != route[i];)
                    {
                        y += Math.Sign(route[i] - route[i - 1]) * 100;
                        metres += 100;
                        sb.Append(Fix(t0.AddSeconds(metres / b.Speed), y, !stat ? -1 : route[i] > route[i - 1] ? 10 : 20));
                    }
                sb.Append("</Boat>");
            }
            return sb.Append("</Race>").ToString();
        }

        /// <summary>Latitude of a point y metres north of the start.</summary>
        internal static double Lat(double y) { return 50.8 + y / MetresPerDegree; }

        private static string Utc(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", CultureInfo.InvariantCulture); }
        private static string N(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        private static string Mark(string name, double x, double y)
        {
            double lon = -1.3 + x / (MetresPerDegree * Math.Cos(50.8 * Math.PI / 180));
            return "<Mark name=\"" + name + "\" lat=\"" + N(Lat(y)) + "\" lon=\"" + N(lon) + "\" type=\"Rounding\" laid=\"true\"/>";
        }

        private static string Line(string kind)
        {
            return "<Gate name=\"" + kind + "Boat-" + kind + "Pin\" laid=\"true\">" + Mark(kind + "Boat", 50, 0) + Mark(kind + "Pin", -50, 0) + "</Gate>";
        }

        private static string Fix(DateTime t, double y, double heel)
        {
            return "<Fix utc=\"" + Utc(t) + "\" lat=\"" + N(Lat(y)) + "\" lon=\"-1.3\"" + (heel < 0 ? "" : " heel=\"" + N(heel) + "\"") + "/>";
        }
    }
}
