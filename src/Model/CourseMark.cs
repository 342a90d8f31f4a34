using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SelnoRa.Framework;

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
        public RallyRule[] RallyRules { get; set; } = new RallyRule[0];
        /// <summary>The gate this mark is an end of, if any.</summary>
        internal GateMark Gate;

        /// <summary>Sets the position and marks it laid; a gate end moves its gate too.</summary>
        public virtual void Lay(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
            IsLaid = true;
            if (Gate != null)
                Gate.Update();
        }

        /// <summary>A Mark element, or a Gate element holding its two ends.</summary>
        internal XmlElement ToXml(XmlDocument doc)
        {
            GateMark gate = this as GateMark;
            XmlElement e = doc.CreateElement(gate == null ? "Mark" : "Gate");
            e.SetAttribute("name", Name);
            if (gate == null)
            {
                e.SetAttribute("lat", XmlConvert.ToString(Lat));
                e.SetAttribute("lon", XmlConvert.ToString(Lon));
                e.SetAttribute("type", Type.ToString());
            }
            e.SetAttribute("laid", IsLaid ? "true" : "false");
            foreach (RallyRule rule in RallyRules)
            {
                XmlElement r = doc.CreateElement("Rule");
                r.SetAttribute("desc", rule.Desc);
                e.AppendChild(r);
            }
            if (gate != null)
            {
                e.AppendChild(gate.GateA.ToXml(doc));
                e.AppendChild(gate.GateB.ToXml(doc));
            }
            return e;
        }

        /// <summary>Reads a Mark or Gate element.</summary>
        internal static CourseMark FromXml(XmlElement e)
        {
            CourseMark mark;
            if (e.Name == "Gate")
            {
                XmlNodeList ends = e.SelectNodes("Mark");
                mark = GateMark.Join(FromXml((XmlElement)ends[0]), FromXml((XmlElement)ends[1]));
            }
            else
            {
                mark = new CourseMark
                {
                    Name = e.GetAttribute("name"),
                    Lat = e.Number("lat", 0),
                    Lon = e.Number("lon", 0),
                    Type = Enum.Parse<MarkType>(e.Attr("type", "Rounding")),
                    IsLaid = e.GetAttribute("laid") == "true"
                };
            }
            mark.RallyRules = e.SelectNodes("Rule").Cast<XmlElement>()
                .Select(r => new RallyRule { Desc = r.GetAttribute("desc") }).ToArray();
            return mark;
        }
    }

    /// <summary>A gate or line between two ends, named after them ("4S-4P"); its position is the middle.</summary>
    public class GateMark : CourseMark
    {
        public CourseMark GateA { get; set; }
        public CourseMark GateB { get; set; }

        /// <summary>True for a name of the form "X-Y" with both parts non-empty.</summary>
        public static bool IsGateMark(string name)
        {
            string[] parts = name.Split('-');
            return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0;
        }

        /// <summary>The gate between the two ends.</summary>
        internal static GateMark Join(CourseMark a, CourseMark b)
        {
            GateMark gate = new GateMark { Name = a.Name + "-" + b.Name, Type = MarkType.Gate, GateA = a, GateB = b };
            a.Gate = gate;
            b.Gate = gate;
            gate.Update();
            return gate;
        }

        /// <summary>Takes the middle of the ends; laid when both are.</summary>
        internal void Update()
        {
            Lat = (GateA.Lat + GateB.Lat) / 2;
            Lon = (GateA.Lon + GateB.Lon) / 2;
            IsLaid = GateA.IsLaid && GateB.IsLaid;
        }
    }

    public class RallyRule
    {
        public string Desc { get; set; }
    }

    /// <summary>Known marks by name, read from LandMarks.xml in the library's root folder.</summary>
    public class LandMarks
    {
        private readonly List<CourseMark> _marks = new List<CourseMark>();

        public LandMarks()
        {
            string path = TrackLibrary.RootDir + "LandMarks.xml";
            if (!File.Exists(path))
                return;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Mark"))
                _marks.Add(CourseMark.FromXml(e));
        }

        /// <summary>The land mark with this name, or null.</summary>
        public CourseMark Find(string name)
        {
            return _marks.Find(m => m.Name == name);
        }
    }
}
