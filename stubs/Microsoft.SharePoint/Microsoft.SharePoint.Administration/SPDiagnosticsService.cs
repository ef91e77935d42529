// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Diagnostics;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm's trace log (ULS); here traces go to System.Diagnostics.Trace.</summary>
    public class SPDiagnosticsService
    {
        private static readonly SPDiagnosticsService local = new SPDiagnosticsService();

        public static SPDiagnosticsService Local { get { return local; } }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Trace.WriteLine(string.Format("{0} {1}{2} {3}: {4}", id, category.Area == null ? "" : category.Area.Name + "/", category.Name, severity, data == null || data.Length == 0 ? output : string.Format(output, data)));
        }
    }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The product area the category belongs to.</summary>
        public SPDiagnosticsArea Area { get; set; }
    }

    /// <summary>A product's area of trace categories.</summary>
    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, System.Collections.Generic.IEnumerable<SPDiagnosticsCategory> categories) { Name = name; }

        public string Name { get; private set; }
    }

    /// <summary>Registers the ULS trace listener; Trace here needs none.</summary>
    public class SPULSTraceListener
    {
    }

    public enum TraceSeverity { None = 0, Verbose = 5, Medium = 50, High = 20, Monitorable = 15, Unexpected = 10 }

    public enum EventSeverity { None = 0, Information = 80, Warning = 50, Error = 40 }
}
