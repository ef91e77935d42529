using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Brabefen.SharePoint.Adapters.DB
{
    /// <summary>
    /// Collects the outcome of one adapter operation as a Result element: the object XML it produced and the errors
    /// and warnings it met.
    /// </summary>
    public class OperationReporting
    {
        private readonly XElement m_result = new XElement("Result");

        public void Start()
        {
            m_result.SetAttributeValue("Started", Utils.FormatDate(DateTime.UtcNow));
        }

        public void End()
        {
            m_result.SetAttributeValue("Finished", Utils.FormatDate(DateTime.UtcNow));
        }

        public void LogObjectXml(string objectXml)
        {
            m_result.Add(new XElement("ObjectXml", objectXml ?? string.Empty));
        }

        public void LogError(string message, string detail, string stackTrace, int errorCode, int hResult)
        {
            m_result.Add(new XElement("Error", new XAttribute("Message", message ?? ""), new XAttribute("Detail", detail ?? ""), new XAttribute("Code", errorCode)));
        }

        public void LogError(Exception exception, string message)
        {
            LogError(message + (exception == null ? "" : ": " + exception.Message), exception == null ? "" : exception.ToString(), "", 0, exception == null ? 0 : exception.HResult);
        }

        public void LogWarning(string message, string detail)
        {
            m_result.Add(new XElement("Warning", new XAttribute("Message", message ?? ""), new XAttribute("Detail", detail ?? "")));
        }

        public string ResultXml
        {
            get { return m_result.ToString(SaveOptions.DisableFormatting); }
        }
    }

    /// <summary>Reads a Result element written by OperationReporting.</summary>
    public class OperationReportingResult
    {
        private readonly XElement m_result;

        public OperationReportingResult(string resultXml)
        {
            m_result = XElement.Parse(resultXml);
        }

        public string ObjectXml
        {
            get
            {
                XElement objectXml = m_result.Element("ObjectXml");
                return objectXml == null ? null : objectXml.Value;
            }
        }

        public bool ErrorOccured
        {
            get { return m_result.Elements("Error").Any(); }
        }

        public string GetAllErrorsAsString
        {
            get { return string.Join(Environment.NewLine, m_result.Elements("Error").Select(e => (string)e.Attribute("Message"))); }
        }
    }

    /// <summary>The search options of SearchForDocument, from the attributes of the options XML's root.</summary>
    public class SPSearchParameters
    {
        public SPSearchParameters(XmlDocument options)
        {
            XmlElement root = options.DocumentElement;
            Func<string, string> text = name => root.HasAttribute(name) && root.GetAttribute(name).Length > 0 ? root.GetAttribute(name) : null;
            Func<string, bool> flag = name => text(name) != null && bool.Parse(text(name));
            Func<string, DateTime> date = name => text(name) == null ? DateTime.MinValue : Utils.ParseDateAsUtc(text(name));
            MatchExactly = flag("MatchExactly");
            Recursive = flag("Recursive");
            IncludeSites = flag("IncludeSites");
            IncludeLists = flag("IncludeLists");
            IncludeFolders = flag("IncludeFolders");
            IncludeItems = flag("IncludeItems");
            IncludeDocuments = flag("IncludeDocuments");
            CreatedBy = text("CreatedBy");
            ModifiedBy = text("ModifiedBy");
            ListID = text("ListID");
            CreatedAfter = date("CreatedAfter");
            CreatedBefore = date("CreatedBefore");
            ModifiedAfter = date("ModifiedAfter");
            ModifiedBefore = date("ModifiedBefore");
        }

        public bool MatchExactly { get; set; }
        public bool Recursive { get; set; }
        public bool IncludeSites { get; set; }
        public bool IncludeLists { get; set; }
        public bool IncludeFolders { get; set; }
        public bool IncludeItems { get; set; }
        public bool IncludeDocuments { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string ListID { get; set; }
        public DateTime CreatedAfter { get; set; }
        public DateTime CreatedBefore { get; set; }
        public DateTime ModifiedAfter { get; set; }
        public DateTime ModifiedBefore { get; set; }
    }

    /// <summary>Facts about the machine the adapter runs on.</summary>
    public class SystemInfo
    {
        public string ToXmlString()
        {
            return new XElement("SystemInfo",
                new XAttribute("MachineName", Environment.MachineName),
                new XAttribute("OSVersion", Environment.OSVersion.ToString()),
                new XAttribute("CLRVersion", Environment.Version.ToString()),
                new XAttribute("Is64BitProcess", Environment.Is64BitProcess),
                new XAttribute("ProcessorCount", Environment.ProcessorCount)).ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>Rows sorted by one column, compared as text.</summary>
    public class SortedRowCollection : IEnumerable<System.Data.DataRow>
    {
        private readonly List<System.Data.DataRow> m_rows;

        public SortedRowCollection(System.Collections.IEnumerable rows, string sortColumn)
        {
            m_rows = rows.Cast<System.Data.DataRow>().OrderBy(r => r[sortColumn] is IComparable ? r[sortColumn] : Convert.ToString(r[sortColumn])).ToList();
        }

        public int Count
        {
            get { return m_rows.Count; }
        }

        public object this[int index]
        {
            get { return m_rows[index]; }
        }

        public IEnumerator<System.Data.DataRow> GetEnumerator()
        {
            return m_rows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Time-zone conversions for a site's regional setting.</summary>
    public class TimeZoneInformation
    {
        // SharePoint's regional-settings time-zone numbers for the common zones.
        private static readonly Dictionary<int, string> s_zones = new Dictionary<int, string>
        {
            { 2, "Europe/London" }, { 3, "Europe/Paris" }, { 4, "Europe/Berlin" }, { 10, "America/New_York" },
            { 11, "America/Chicago" }, { 12, "America/Denver" }, { 13, "America/Los_Angeles" }
        };

        private readonly TimeZoneInfo m_zone;

        private TimeZoneInformation(TimeZoneInfo zone)
        {
            m_zone = zone;
        }

        /// <summary>The zone for a SharePoint time-zone number; numbers not in the table fall back to this machine's zone.</summary>
        public static TimeZoneInformation GetTimeZone(int sharePointTimeZoneId)
        {
            string id;
            if (s_zones.TryGetValue(sharePointTimeZoneId, out id))
            {
                try
                {
                    return new TimeZoneInformation(TimeZoneInfo.FindSystemTimeZoneById(id));
                }
                catch (TimeZoneNotFoundException)
                {
                }
            }
            return GetLocalTimeZone();
        }

        public static TimeZoneInformation GetLocalTimeZone()
        {
            return new TimeZoneInformation(TimeZoneInfo.Local);
        }

        public DateTime LocalTimeToUtc(DateTime local)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), m_zone);
        }
    }
}
