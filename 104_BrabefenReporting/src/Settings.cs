using System;
using System.IO;

namespace Brabefen.Reporting
{
    /// <summary>Where report actions keep the data they extract.</summary>
    public static class Settings
    {
        public static string ReportDatabase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brabefen", "Reports.sdf");
    }

    /// <summary>A node that report actions always take in, whatever their ReportScope says.</summary>
    public interface IReportableNode
    {
    }
}
