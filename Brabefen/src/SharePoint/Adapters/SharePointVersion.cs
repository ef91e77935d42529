using System;

namespace Brabefen.SharePoint.Adapters
{
    /// <summary>A SharePoint build number (11 = 2003, 12 = 2007, 14 = 2010, 15 = 2013, 16 = 2016).</summary>
    public class SharePointVersion
    {
        private readonly Version m_version;

        public SharePointVersion(string versionString)
        {
            m_version = new Version(string.IsNullOrEmpty(versionString) ? "0.0" : versionString);
        }

        public int MajorVersion { get { return m_version.Major; } }
        public string VersionNumberString { get { return m_version.ToString(); } }
        public bool IsSharePoint2003 { get { return MajorVersion == 11 || MajorVersion == 6; } }
        public bool IsSharePoint2007 { get { return MajorVersion == 12; } }
        public bool IsSharePoint2010 { get { return MajorVersion == 14; } }
        public bool IsSharePoint2016 { get { return MajorVersion == 16; } }
        public bool IsSharePoint2007OrLater { get { return MajorVersion >= 12; } }
        public bool IsSharePoint2010OrLater { get { return MajorVersion >= 14; } }
        public bool IsSharePoint2013OrLater { get { return MajorVersion >= 15; } }
        public bool IsSharePoint2007OrEarlier { get { return MajorVersion <= 12; } }
        public bool IsSharePoint2010OrEarlier { get { return MajorVersion <= 14; } }

        public SharePointVersion Clone()
        {
            return new SharePointVersion(VersionNumberString);
        }

        public override string ToString()
        {
            return VersionNumberString;
        }
    }

    /// <summary>Base type of a list, as SharePoint numbers them (-1 when not known yet).</summary>
    public enum ListType
    {
        UnspecifiedBaseType = -1,
        None = -2,
        UnknownType = -3,
        GenericList = 0,
        DocumentLibrary = 1,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5,
        IssueTrackingList = 1100
    }

    /// <summary>Settings that tune how adapters work.</summary>
    public static class AdapterConfigurationVariables
    {
        /// <summary>Seconds a SQL command or connection may take.</summary>
        public static int SQLQueryTimeoutTime = 600;
        public static bool Swap2003DocMetaInfoColumns = false;
        public static int ChunkSizeForLargeFilesInMb = 50;
        /// <summary>Whether content databases of SharePoint 2013 and later may be read directly.</summary>
        public static bool Allow2013DB = true;
    }

    /// <summary>Runs a named adapter command with its configuration XML.</summary>
    public interface ISharePointAdapterCommand
    {
        string ExecuteCommand(string commandName, string commandConfigurationXml);
    }

    /// <summary>A database adapter that can connect without the SharePoint 2013 database check.</summary>
    public interface IDB2013CheckOverride
    {
        void CheckConnectionSkip2013Check();
    }
}
