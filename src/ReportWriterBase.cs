using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Base class for creating reports.
    /// It creates an xml report an converts it to a html report.
    /// </summary>
    public class ReportWriterBase
    {
        private XmlDocument m_InputDoc = null;
        private string m_ReportName = null;
        private XmlElement m_CurrentTable = null;

        private XmlElement m_Headings = null;
        private XmlElement m_Rows = null;
        private IList<string> m_HeadingText = null;
        private IList<string> m_AlignAttr = null;

        /// <summary>
        /// Initializes a new instance of the class, for creating reports without data.
        /// Intended only for use by the <see cref="NoDataReport"/>.
        /// </summary>
        public ReportWriterBase(string aReportName)
        {
            // Initialize with no event data leaves every metadata attribute at its default: an
            // empty date and race name, race number 1 and course position 0,0.
            Initialize(null, aReportName, "No Data Available", null);
            Ready = true;
            Name = aReportName;
            // Spaces become underscores because this name is the base of the output file names,
            // e.g. "Leg Times" gives "Leg_Times.htm".
            m_ReportName = aReportName.Replace(' ', '_');
        }

        /// <summary>
        /// Creates the report document with the meta data of the event and adds the first table.
        /// </summary>
        /// <param name="aEventData">The file header with meta data for the event.</param>
        /// <param name="aTitle">The title of the report</param>
        /// <param name="aTableTitle">The title in front of the data table.</param>
        /// <param name="aDescription">The description of the report.</param>
        protected void Initialize(Model.EventData aEventData, string aTitle, string aTableTitle, string aDescription)
        {
            string raceName = string.Empty;
            // Race numbering starts at 1, so a report without event data still shows race 1.
            uint raceNumber = 1;
            string yachtClass = string.Empty;
            double magneticDeclination = 0.0;
            double courseLat = 0.0;
            double courseLon = 0.0;
            string fileDate = string.Empty;
            string windBearing = string.Empty;
            string windSpeed = string.Empty;

            if (aEventData != null)
            {
                fileDate = aEventData.StartLocalTime.ToString("d MMM yyyy");
                raceName = aEventData.RaceName;
                raceNumber = aEventData.RaceNumber;
                yachtClass = aEventData.YachtClass;

                SelnoRa.Model.TrackBounds trackBounds = aEventData.CourseBounds;
                courseLat = trackBounds.CenterLat;
                courseLon = trackBounds.CenterLon;

                // Magnetic declination is only taken for Rally events; other types keep 0.0,
                // which the root element then leaves out.
                if (aEventData.Type == Model.EventData.EventType.Rally)
                {
                    magneticDeclination = aEventData.MagneticDeclination;
                }

                // -1 marks an unknown wind bearing and -1.0 an unknown wind speed; either one then
                // stays empty and its attribute is omitted.
                if (aEventData.Wind.EstimatedBearing != -1)
                {
                    windBearing = Framework.TtMath.BearingName(aEventData.Wind.EstimatedBearing);
                }

                if (aEventData.Wind.SpeedKmh != -1.0)
                {
                    // The speed is converted to the user's units and rounded to a whole number
                    // before the unit name is appended.
                    windSpeed = Math.Round(Framework.TtUtils.LocalizedSpeed(aEventData.Wind.SpeedKmh)) + " " + Framework.Settings.DefaultSpeedUnitsName;
                }
            }

            m_InputDoc = new XmlDocument();
            XmlElement inputDocElem = m_InputDoc.CreateElement("Report");
            inputDocElem.SetAttribute("CreatedBy", "SelnoRa");
            inputDocElem.SetAttribute("date", fileDate);
            // The install path is written as a URI so the stylesheet can resolve resources
            // relative to it.
            inputDocElem.SetAttribute("SrcPath", (new Uri(Framework.TrackLibrary.InstallPath)).ToString());
            inputDocElem.SetAttribute("name", aTitle);
            inputDocElem.SetAttribute("raceName", raceName);
            inputDocElem.SetAttribute("raceNumber", raceNumber.ToString());
            if (!string.IsNullOrEmpty(yachtClass))
            {
                inputDocElem.SetAttribute("class", yachtClass);
            }
            inputDocElem.SetAttribute("courseLat", Framework.TtMath.FormatLatitude(courseLat));
            inputDocElem.SetAttribute("courseLon", Framework.TtMath.FormatLongitude(courseLon));
            if (!string.IsNullOrEmpty(windBearing))
            {
                inputDocElem.SetAttribute("windBearing", windBearing);
            }
            if (!string.IsNullOrEmpty(windSpeed))
            {
                inputDocElem.SetAttribute("windSpeed", windSpeed);
            }
            // A declination of exactly 0.0 cannot be told apart from "not set", so it is never
            // written.
            if (magneticDeclination != 0.0)
            {
                inputDocElem.SetAttribute("magneticDeclination", magneticDeclination.ToString("F1"));
            }
            // Inserting after a null reference node puts the root element first in the still empty
            // document.
            m_InputDoc.InsertAfter(inputDocElem, null);
            // Every report begins with one table, so AddRow works straight after construction once
            // headings are defined.
            AddNewTable(aTableTitle, aDescription);
        }

        /// <summary>
        /// The report writers have to write data to the <see cref="T:System.Xml.XmlDocument"/> and then call this method to convert the
        /// report to a HTML file.
        /// </summary>
        /// <returns>The path of the generated html file.</returns>
        public string CreateHtmlReport()
        {
            // The document is null only before Initialize has run; each writer then returns an
            // empty path and creates no file.
            if (m_InputDoc == null)
            {
                return string.Empty;
            }

            string reportFileName = SelnoRa.Framework.TrackLibrary.ReportsDir + m_ReportName + ".htm"; 
            // The output path is passed by reference, so the transformer may change it and the
            // caller receives the final path.
            Framework.XslTransformer.Transform(m_InputDoc, SelnoRa.Framework.TrackLibrary.InstallPath + "ReportWriter.xsl", ref reportFileName);
            return reportFileName;
        }

        /// <summary>
        /// The report writers have to write data to the <see cref="T:System.Xml.XmlDocument"/> and then call this method to convert the
        /// report to an XML file.
        /// </summary>
        /// <returns>The path of the generated xml file.</returns>
        public string CreateXmlReport()
        {
            if (m_InputDoc == null)
            {
                return string.Empty;
            }

            string reportFileName = SelnoRa.Framework.TrackLibrary.ReportsDir + m_ReportName + ".xml";
            using (XmlWriter xmlWriter = XmlWriter.Create(reportFileName))
            {
                m_InputDoc.WriteContentTo(xmlWriter);
            }
            return reportFileName;
        }

        public string CreateCsvReport()
        {
            if (m_InputDoc == null)
            {
                return string.Empty;
            }

            string reportFileName = SelnoRa.Framework.TrackLibrary.ReportsDir + m_ReportName + ".csv";
            using (var sw = new StreamWriter(reportFileName, false, Encoding.UTF8, 1024 * 32))
            {
                XmlElement topLevelElement = m_InputDoc.DocumentElement;
                sw.WriteLine("# " + topLevelElement.GetAttribute("name") + "  " + topLevelElement.GetAttribute("date"));
                bool isFirstHeaders = true;
                // Every table sits in its own "Tables" element under the root, so more than one
                // child means more than one table; only then is a leading "Table" column written
                // and each row prefixed with its table's title.
                bool hasTables = topLevelElement.ChildNodes.Count > 1;
                foreach (XmlNode tablesNode in topLevelElement.ChildNodes) 
                {
                    foreach (XmlNode tableNode in tablesNode.ChildNodes) 
                    {
                        // A table is expected to hold Headings first and Rows second; anything
                        // with fewer children is skipped.
                        if (tableNode.ChildNodes.Count >= 2) 
                        {
                            // Only the first table's headings become the CSV header line, so later
                            // tables are assumed to share its column layout, as AddSimilarTable
                            // produces.
                            if (isFirstHeaders) 
                            {
                                var lst = new List<string>();
                                if (hasTables) 
                                {
                                    lst.Add("Table");
                                }
                                XmlNode headerSection = tableNode.FirstChild;
                                foreach (XmlNode h in headerSection.ChildNodes) 
                                {
                                    lst.Add(h.InnerText);
                                }
                                sw.WriteLine(string.Join(", ", lst.ToArray()));
                                isFirstHeaders = false;
                            }

                            string title = null;
                            if (hasTables) 
                            {
                                title = (tableNode as XmlElement).GetAttribute("title");
                            }

                            XmlNode rowsNode = tableNode.ChildNodes[1];
                            foreach (XmlNode rowNode in rowsNode.ChildNodes) 
                            {
                                var rowElements = new List<string>();
                                if (title != null) 
                                {
                                    rowElements.Add(title);
                                }

                                foreach (XmlNode rowCell in rowNode.ChildNodes) 
                                {
                                    rowElements.Add(rowCell.InnerText);
                                }

                                // Cells are joined with ", " and not quoted, so a cell text
                                // containing a comma or a line break spills into extra columns or
                                // rows.
                                sw.WriteLine(string.Join(", ", rowElements.ToArray()));
                            }
                        }
                    }
                }
            }
            return reportFileName;
        }

        /// <summary>
        /// Gets a value indicating whether instance is ready. 
        /// </summary>
        public bool Ready { get; protected set; }

        /// <summary>
        /// Gets the name of the report.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Defines the headings for next <see cref="AddRow"/> call.
        /// </summary>
        /// <param name="aHeadingText">The table heading displayed in each column.</param>
        /// <param name="aAlignAttr">Specifies the alignment in each row.</param>
        protected void DefineHeadings(IList<string> aHeadingText, IList<string> aAlignAttr)
        {
            m_HeadingText = aHeadingText;
            m_AlignAttr = aAlignAttr;
            if (m_HeadingText != null)
            {
                // Each heading takes the alignment at the same index; a missing or shorter
                // alignment list falls back to "right".
                for (int c = 0; c < m_HeadingText.Count; c++)
                {
                    XmlElement heading = CreateTag(m_Headings, "Heading", m_HeadingText[c]);
                    string align = ((m_AlignAttr != null) && (c < m_AlignAttr.Count)) ? m_AlignAttr[c] : "right";
                    heading.SetAttribute("align", align);
                }
            }
        }

        /// <summary>
        /// Adds a new table to the document with the same format of columns as the last table.
        /// </summary>
        /// <param name="aTitle">The title to precede the table.</param>
        /// <param name="aDescription">The text which tells what the numbers mean.</param>
        protected void AddSimilarTable(string aTitle, string aDescription)
        {
            AddNewTable(aTitle, aDescription);
            // Passing the stored lists back in gives the new table the same headings and alignment
            // as the previous one.
            DefineHeadings(m_HeadingText, m_AlignAttr);
        }

        /// <summary>
        /// Use after <see cref="DefineHeadings"/> to add a new row to the data table.
        /// </summary>
        /// <param name="aRow">A list containing the text for each cell in the new row.</param>
        protected void AddRow(IList<string> aRow)
        {
            // Rows go into the current table's Rows element, so they belong to whichever table was
            // added last.
            XmlElement newRow = CreateTag(m_Rows, "Row");
            // A row may hold more or fewer cells than there are headings; no check is made, and
            // cells beyond the alignment list are aligned right.
            for (int c = 0; c < aRow.Count; c++)
            {
                XmlElement newCell = CreateTag(newRow, "Cell", aRow[c]);
                string align = ((m_AlignAttr != null) && (c < m_AlignAttr.Count)) ? m_AlignAttr[c] : "right";
                newCell.SetAttribute("align", align);
            }
        }

        /// <summary>
        /// Gets the internal document with all the reports. 
        /// </summary>
        internal XmlDocument Document
        {
            get { return m_InputDoc; }
        }

        protected XmlElement CurrentTable
        {
            get { return m_CurrentTable;  } 
        }

        /// <summary>
        /// Adds a new table to the document with the given title. Should not be called if <see cref="DefineHeadings"/> has just been called.
        /// </summary>
        /// <param name="aTitle">The title to precede the table.</param>
        protected void AddNewTable(string aTitle, string aDescription)
        {
            // A fresh "Tables" wrapper is created for every table, and the CSV writer depends on
            // this one-table-per-wrapper layout.
            var tables = CreateTag(m_InputDoc.DocumentElement, "Tables");
            m_CurrentTable = CreateTag(tables, "Table");
            if (!string.IsNullOrEmpty(aTitle))
            {
                m_CurrentTable.SetAttribute("title", aTitle);
            }

            if (!string.IsNullOrEmpty(aDescription))
            {
                m_CurrentTable.SetAttribute("desc", aDescription);
            }

            // Headings must come before Rows, because CreateCsvReport reads the first child as the
            // headings and the second as the rows.
            m_Headings = CreateTag(m_CurrentTable, "Headings");
            m_Rows = CreateTag(m_CurrentTable, "Rows");
        }

        /// <summary>
        /// Appends the new element after the last child, keeping document order the same as call
        /// order; an empty parent just receives it as its first child.
        /// </summary>
        private XmlElement CreateTag(XmlElement aRecordElem, string aTagName, string aTagValue)
        {
            XmlElement newElem = m_InputDoc.CreateElement(aTagName);
            newElem.InnerText = aTagValue;
            aRecordElem.InsertAfter(newElem, aRecordElem.LastChild);
            return newElem;
        }

        private XmlElement CreateTag(XmlElement aRecordElem, string aTagName)
        {
            XmlElement newElem = m_InputDoc.CreateElement(aTagName);
            aRecordElem.InsertAfter(newElem, aRecordElem.LastChild);
            return newElem;
        }
    }
}
