using System;
using System.Xml.Serialization;

namespace WebServiceRequestManager
{
    /// <summary>The SiteDataService web reference: its client and the types it exchanges.</summary>
    public static partial class SiteDataService
    {
        /// <summary>A web's metadata as SiteData.GetWeb returns it.</summary>
        [XmlType(Namespace = SiteData.Ns)]
        public class _sWebMetadata
        {
            public string WebID;
            public string Title;
            public string Description;
            public string Author;
            public uint Language;
            public DateTime LastModified;
        }

        [XmlType(Namespace = SiteData.Ns)]
        public class _sWebWithTime
        {
            public string Url;
            public DateTime LastModified;
        }

        [XmlType(Namespace = SiteData.Ns)]
        public class _sListWithTime
        {
            public string InternalName;
            public DateTime LastModified;
            public bool IsEmpty;
        }

        [XmlType(Namespace = SiteData.Ns)]
        public class _sFPUrl
        {
            public string Url;
            public DateTime LastModified;
            public bool IsFolder;
        }
    }
}
