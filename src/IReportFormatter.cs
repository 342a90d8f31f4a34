/*
 * Declares the shared types for reports: the output formats, the states a race can be in, a record
 * of one race's identifiers and times, and the formatter contract that report writers fill table
 * by table and row by row.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using SelnoRa.Model;

namespace SelnoRa.Reports
{
    /// <summary>
    /// Values count up from zero: CSV is 0, HTML 1, JSON 2, XML 3.
    /// </summary>
    public enum ReportOutputFormat { CSV = 0, HTML, JSON, XML};

    public enum RaceState { Ended = 0, Live, NotStarted, NotPublished };
    
    public struct RaceData
    {
        public int rgid;
        public int raceid;
        public int sequence;
        public string name;
        public DateTime startutc;
        public DateTime endutc;
        public RaceState state;
    }

    public interface IReportFormatter
    {
        string CreateReport(ReportOutputFormat format);
        void Initialize(Model.EventData ed, string title, string tableTitle, string description);
        void DefineHeadings(IList<string> headingText, IList<string> alignAttr);
        void AddSimilarTable(string title, string description);
        void AddNewTable(string title, string description);
        void AddRow(IList<string> row);
    }
}
