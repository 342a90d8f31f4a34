/*
 * Builds an in-memory XML report and writes it out as HTML (through an XSL transform), CSV or raw
 * XML under the reports directory. The document has a Report root that holds report-level
 * attributes, then one Tables element per table, each wrapping a Table with Headings and Rows
 * children. Initialize creates a fresh document and opens the first table, and the constructor
 * calls it with a placeholder table. AddNewTable, DefineHeadings and AddRow then work on the
 * current table through the _headings and _rows fields. The heading and alignment lists kept by
 * DefineHeadings are reused by AddSimilarTable and AddRow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using SelnoRa.Model;
using SelnoRa.Framework;

namespace SelnoRa.Reports
{
	#region class DesktopReportFormatter

	/// <summary>
	/// Provides report generation tools.
	/// </summary>
	public class DesktopReportFormatter : IReportFormatter
	{
		#region Private Members

		/// <summary>
		/// The report being built; every Initialize call replaces it, so tables added before a
		/// later Initialize are dropped.
		/// </summary>
		private XmlDocument _inputDoc;
		private string _reportName;

		/// <summary>
		/// Point at the table most recently opened by AddNewTable and at its Headings and Rows
		/// children, where DefineHeadings and AddRow append.
		/// </summary>
		private XmlElement _currentTable;
		private XmlElement _headings;
		private XmlElement _rows;

		/// <summary>
		/// The last lists given to DefineHeadings, kept by reference: AddSimilarTable replays them
		/// for a new table, and AddRow takes cell alignment from _alignAttr by column index.
		/// </summary>
		private IList<string> _headingText;
		private IList<string> _alignAttr;

		#endregion							// Private Members

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the DesktopReportFormatter class.
		/// </summary>
		public DesktopReportFormatter(string reportName)
		{
			// Opens the document with the report name as title and a placeholder first table, so a
			// file can be written even if no data is added; eventData is null, so the race
			// attributes fall back to their defaults.
			Initialize(null, reportName, "No Data Available", null);
			// Spaces become underscores for output file names, e.g. "Leg Placings" gives
			// Leg_Placings.csv; a null reportName throws here.
			_reportName = reportName.Replace(' ', '_');
		}
		#endregion							// Constructor

		#region Public Members

		/// <summary>
		/// Get array of available formats.
		/// </summary>
		public static ReportOutputFormat[] AvailableFormats
		{
			get
			{
				// A new array on each read, so callers may change it without affecting later
				// reads.
				return new ReportOutputFormat[]
				{
					ReportOutputFormat.HTML,
					ReportOutputFormat.CSV,
					ReportOutputFormat.XML
				};
			}
		}

		/// <summary>
		/// Creates a new report of a specified format and returns
		/// it's file path.
		/// </summary>
		public string CreateReport(ReportOutputFormat format)
		{
			switch (format)
			{
				case ReportOutputFormat.CSV:
					return CreateCsvReport();
				case ReportOutputFormat.HTML:
					return CreateHtmlReport();
				case ReportOutputFormat.XML:
					return CreateXmlReport();
			}

			// Any other format yields this message in place of a file path, and no file is
			// written.
			return String.Format("Report format {0} not supported", format.ToString());
		}

		/// <summary>
		/// Gets the underlining XmlDocument used by this class.
		/// </summary>
		/// <value>The document.</value>
		public XmlDocument Document
		{
			get { return _inputDoc; }
		}

		/// <summary>
		/// Initializes the report
		/// </summary>
		public void Initialize(EventData eventData, string title, string tableTitle, string description)
		{
			// Defaults used when eventData is null, as from the constructor: empty text, race
			// number 1, and zero coordinates and declination.
			string name = string.Empty;
			uint raceNumber = 1;
			string yachtClass = string.Empty;
			double declination = 0;
			double centerLat = 0;
			double centerLon = 0;
			string windBearing = string.Empty;
			string windSpeed = string.Empty;
			string date = string.Empty;

			if (eventData != null)
			{
				date = eventData.StartLocalTime.ToString("d MMM yyyy");
				name = eventData.RaceName;
				raceNumber = eventData.RaceNumber;
				yachtClass = eventData.YachtClass;
				TrackBounds bounds = eventData.CourseBounds;
				centerLat = bounds.CenterLat;
				centerLon = bounds.CenterLon;
				// Declination is kept only for rally events; any other type leaves it 0, which
				// leaves out the magneticDeclination attribute.
				if (eventData.Type == EventData.EventType.Rally)
				{
					declination = eventData.MagneticDeclination;
				}
				// A bearing or speed of -1 is treated as unknown and leaves the matching attribute
				// off the report.
				if (eventData.Wind.EstimatedBearing != -1)
				{
					windBearing = TtMath.BearingName(eventData.Wind.EstimatedBearing);
				}
				if ((eventData.Wind.SpeedKmh != -1))
				{
					// Speed is converted to the configured units and rounded to a whole number
					// before the unit name is appended.
					windSpeed = Math.Round(TtUtils.LocalizedSpeed(eventData.Wind.SpeedKmh)) + " " + Settings.DefaultSpeedUnitsName;
				}
			}

			// A fresh document each time, so any tables from an earlier Initialize are discarded.
			_inputDoc = new XmlDocument();
			XmlElement report = _inputDoc.CreateElement("Report");
			report.SetAttribute("CreatedBy", "SelnoRa");
			report.SetAttribute("date", date);
			// The Uri constructor throws if InstallPath is not an absolute path.
			report.SetAttribute("SrcPath", new Uri(TrackLibrary.InstallPath).ToString());
			report.SetAttribute("name", title);
			report.SetAttribute("raceName", name);
			report.SetAttribute("raceNumber", raceNumber.ToString());
			if (!string.IsNullOrEmpty(yachtClass))
			{
				report.SetAttribute("class", yachtClass);
			}
			report.SetAttribute("courseLat", TtMath.FormatLatitude(centerLat));
			report.SetAttribute("courseLon", TtMath.FormatLongitude(centerLon));
			if (!string.IsNullOrEmpty(windBearing))
			{
				report.SetAttribute("windBearing", windBearing);
			}
			if (!string.IsNullOrEmpty(windSpeed))
			{
				report.SetAttribute("windSpeed", windSpeed);
			}
			if (declination != 0)
			{
				report.SetAttribute("magneticDeclination", declination.ToString("F1"));
			}
			// With a null reference node, InsertAfter places the element first among the
			// document's children, making it the DocumentElement that AddNewTable and
			// WriteCsvReport use.
			_inputDoc.InsertAfter(report, null);

			// Every document starts with one table, so AddRow has a Rows element to write into
			// straight away.
			AddNewTable(tableTitle, description);
		}

		#endregion							// Public Members

		#region Private Members

		//
		//  HTML (Generic) processing
		//
		private string CreateHtmlReport()
		{
			// An empty string is returned in place of a path when there is no document.
			if (_inputDoc == null)
			{
				return string.Empty;
			}

			// The path is plain concatenation, so ReportsDir needs its trailing separator; e.g. a
			// report named "Rally Schedule" goes to ReportsDir + "Rally_Schedule.htm".
			string reportFile = TrackLibrary.ReportsDir + _reportName + ".htm";

			// transform the source via ReportWriter.xsl
			XslTransformer.Transform(_inputDoc, TrackLibrary.InstallPath + "ReportWriter.xsl",
				ref reportFile);
			// reportFile is passed by ref, so the returned path is whatever the transformer leaves
			// in it.
			return reportFile;
		}

		//
		//  XML Output
		//
		private string CreateXmlReport()
		{
			if (_inputDoc == null)
			{
				return string.Empty;
			}

			string reportFile = TrackLibrary.ReportsDir + _reportName + ".xml";
			// Overwrites any existing file; the using block closes the writer so the file is
			// complete before its path is returned.
			using (XmlWriter writer = XmlWriter.Create(reportFile))
			{
				_inputDoc.WriteContentTo(writer);
			}
			return reportFile;
		}

		//
		//  CSV Output
		//
		private string CreateCsvReport()
		{
			if (_inputDoc == null)
			{
				return string.Empty;
			}

			string reportFile = TrackLibrary.ReportsDir + _reportName + ".csv";
			// false means overwrite rather than append; output is UTF-8 with a 32 KB buffer.
			using (StreamWriter sw = new StreamWriter(reportFile, false, System.Text.Encoding.UTF8, 32768))
			{
				WriteCsvReport(sw);
			}
			return reportFile;
		}

		private void WriteCsvReport(StreamWriter sw)
		{
			// The first line is '#', the report name, two spaces and the date attribute, which is
			// empty when no event data was given.
			XmlElement reportElem = _inputDoc.DocumentElement;
			sw.WriteLine("# " + reportElem.GetAttribute("name") + "  " +
				reportElem.GetAttribute("date"));

			bool firstTime = true;
			// Each child of Report is the Tables wrapper of one table, so more than one means each
			// CSV line gets a leading Table column naming its source table.
			bool multipleTables = reportElem.ChildNodes.Count > 1;

			foreach (XmlNode tablesNode in reportElem.ChildNodes)
			{
				// Each Table ('Tacks' '1' etc...)
				foreach (XmlNode tableNode in tablesNode.ChildNodes)
				{
					// Only tables with both Headings and Rows children are written; AddNewTable
					// creates both.
					if (tableNode.ChildNodes.Count >= 2)
					{
						// On the first iteration. write the headings
						if (firstTime)
						{
							// The heading line comes from the first written table alone; headings
							// of later tables are not written.
							List<string> cols = new List<string>();
							if (multipleTables)
							{
								cols.Add("Table");
							}
							XmlNode headRow = tableNode.FirstChild;
							foreach (XmlNode heading in headRow.ChildNodes)
							{
								cols.Add(heading.InnerText);
							}
							sw.WriteLine(string.Join(", ", cols.ToArray()));

							firstTime = false;
						}

						// Now write rows, on this table

						// Name of the current table...
						string tableName = null;
						if (multipleTables)
						{
							// A table opened with an empty title has no title attribute, and
							// GetAttribute then returns an empty string, so its Table cells are
							// blank.
							tableName = (tableNode as XmlElement).GetAttribute("title");
						}

						// Cells
						XmlElement rowsElem = tableNode.ChildNodes[1] as XmlElement;
						// Each Row becomes one line of its cell texts joined by comma and space
						// exactly as stored.
						foreach (XmlNode values in rowsElem.ChildNodes)
						{
							List<string> rowCols = new List<string>();

							if (tableName != null)
							{
								rowCols.Add(tableName);
							}

							foreach (XmlNode value in values.ChildNodes)
							{
								rowCols.Add(value.InnerText);
							}
							sw.WriteLine(string.Join(", ", rowCols.ToArray()));
						}
					}
				}
			}
		}

		#endregion							// Private Members

		#region IReportFormatter Interface

		public void DefineHeadings(IList<string> headingText, IList<string> alignAttr)
		{
			// The lists are stored by reference, so later changes by the caller also show up in
			// AddSimilarTable and AddRow.
			_headingText = headingText;
			_alignAttr = alignAttr;

			if (_headingText != null)
			{
				for (int i = 0; i < _headingText.Count; i++)
				{
					XmlElement elem = CreateTag(_headings, "Heading", _headingText[i]);
					// Alignment defaults to right where the list is null or shorter than the
					// headings; e.g. three headings with ["left"] give left, right, right.
					string align = (_alignAttr != null && i < _alignAttr.Count) ? _alignAttr[i] : "right";
					elem.SetAttribute("align", align);
				}
			}
		}

		public void AddSimilarTable(string title, string description)
		{
			AddNewTable(title, description);
			// Opens a new table and repeats the stored headings so callers only add rows; before
			// any DefineHeadings call the stored lists are null and the new table gets no
			// headings.
			DefineHeadings(_headingText, _alignAttr);
		}

		public void AddRow(IList<string> row)
		{
			// Appends to the current table's Rows; cells take alignment by position from the last
			// DefineHeadings call, defaulting to right, and a null row throws.
			XmlElement rowElem = CreateTag(_rows, "Row");

			for (int i = 0; i < row.Count; i++)
			{
				XmlElement elem = CreateTag(rowElem, "Cell", row[i]);
				string align = (_alignAttr != null && i < _alignAttr.Count) ? _alignAttr[i] : "right";
				elem.SetAttribute("align", align);
			}
		}


		#endregion							// IReportFormatter interface

		#region Private Helpers

		public void AddNewTable(string title, string description)
		{
			// Each table gets its own Tables wrapper under Report, and WriteCsvReport counts these
			// to decide whether to add its Table column.
			XmlElement tablesElem = CreateTag(_inputDoc.DocumentElement, "Tables");
			_currentTable = CreateTag(tablesElem, "Table");
			if (!string.IsNullOrEmpty(title))
			{
				_currentTable.SetAttribute("title", title);
			}
			if (!string.IsNullOrEmpty(description))
			{
				_currentTable.SetAttribute("desc", description);
			}

			// Headings is created before Rows, so WriteCsvReport can read them as the first and
			// second children.
			_headings = CreateTag(_currentTable, "Headings");
			_rows = CreateTag(_currentTable, "Rows");
		}

		/// <summary>
		/// Creates a sub-node of value text
		/// </summary>
		/// <param name="recordElem"></param>
		/// <param name="tagName"></param>
		/// <param name="tagValue"></param>
		/// <returns></returns>
		private XmlElement CreateTag(XmlElement recordElem, string tagName, string tagValue)
		{
			XmlElement tagElem = _inputDoc.CreateElement(tagName);
			// Setting InnerText stores the value as escaped text, so markup characters in cell
			// values are kept literally.
			tagElem.InnerText = tagValue;
			// Inserting after LastChild appends; on an empty element LastChild is null and
			// InsertAfter puts the node first, which is the same place.
			recordElem.InsertAfter(tagElem, recordElem.LastChild);
			return tagElem;
		}

		/// <summary>
		/// Creates a sub-node without value text
		/// </summary>
		/// <param name="recordElem"></param>
		/// <param name="tagName"></param>
		/// <returns></returns>
		private XmlElement CreateTag(XmlElement recordElem, string tagName)
		{
			XmlElement tagElem = _inputDoc.CreateElement(tagName);
			recordElem.InsertAfter(tagElem, recordElem.LastChild);
			return tagElem;
		}

		#endregion							// Private Helpers
	}

	#endregion							// DesktopReportFormatter class
}
