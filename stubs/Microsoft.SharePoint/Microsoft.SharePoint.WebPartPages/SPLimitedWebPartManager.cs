// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The shared web parts of a web part page (a file), without an HTTP context. A file's web parts are kept with it.</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        private static readonly ConditionalWeakTable<SPFile, SPLimitedWebPartCollection> s_fileWebParts = new ConditionalWeakTable<SPFile, SPLimitedWebPartCollection>();

        internal SPLimitedWebPartManager(SPFile file, PersonalizationScope scope)
        {
            if (file == null) throw new ArgumentNullException("file");
            Scope = scope;
            WebParts = s_fileWebParts.GetValue(file, f => new SPLimitedWebPartCollection());
        }

        public PersonalizationScope Scope { get; private set; }
        public SPLimitedWebPartCollection WebParts { get; private set; }

        /// <summary>A web part read from its exported XML (v2 or v3 format); null, with the reason, if the XML is not one.</summary>
        public WebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                XElement root = XElement.Load(reader);
                XElement part = root.Name.LocalName == "webParts" ? root.Elements().FirstOrDefault(e => e.Name.LocalName == "webPart") : root;
                if (part == null || (part.Name.LocalName != "webPart" && part.Name.LocalName != "WebPart"))
                {
                    errorMessage = "The file you imported is not valid. Verify that the file is a Web Part description file (*.webpart or *.dwp).";
                    return null;
                }
                return new ImportedWebPart(root, Property(part, "Title"), Property(part, "ID"));
            }
            catch (XmlException ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>A property of a v3 web part (data/properties/property[@name]) or a v2 one (a child element).</summary>
        private static string Property(XElement part, string name)
        {
            XElement property = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "property" && (string)e.Attribute("name") == name)
                ?? part.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return property == null ? null : property.Value;
        }

        /// <summary>Adds the web part to the zone at the index; one without an ID gets a new one.</summary>
        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            if (webPart == null) throw new ArgumentNullException("webPart");
            if (string.IsNullOrEmpty(webPart.ID)) webPart.ID = "g_" + Guid.NewGuid().ToString().Replace('-', '_');
            WebParts.Add(webPart, zoneId, zoneIndex);
        }

        public string GetZoneID(WebPart webPart) { return WebParts.ZoneOf(webPart); }

        /// <summary>Writes the web part's description: the XML it was imported from, or a v3 description of its type and title.</summary>
        public void ExportWebPart(WebPart webPart, XmlWriter writer)
        {
            var imported = webPart as ImportedWebPart;
            XNamespace v3 = "http://schemas.microsoft.com/WebPart/v3";
            XElement description = imported != null ? imported.Description : new XElement(v3 + "webParts", new XElement(v3 + "webPart",
                new XElement(v3 + "metaData", new XElement(v3 + "type", new XAttribute("name", webPart.GetType().AssemblyQualifiedName))),
                new XElement(v3 + "data", new XElement(v3 + "properties",
                    new XElement(v3 + "property", new XAttribute("name", "Title"), new XAttribute("type", "string"), webPart.Title),
                    new XElement(v3 + "property", new XAttribute("name", "ID"), new XAttribute("type", "string"), webPart.ID)))));
            description.WriteTo(writer);
        }

        public void Dispose() { }

        /// <summary>A web part known by its description: the stand-in runs no web part code.</summary>
        private sealed class ImportedWebPart : WebPart
        {
            public ImportedWebPart(XElement description, string title, string id)
            {
                Description = description;
                Title = title;
                if (!string.IsNullOrEmpty(id)) ID = id;
            }

            public XElement Description { get; private set; }
        }
    }

    /// <summary>The web parts of one page, with their zones, in zone order.</summary>
    public class SPLimitedWebPartCollection : IEnumerable<WebPart>
    {
        private readonly List<Tuple<WebPart, string, int>> m_parts = new List<Tuple<WebPart, string, int>>();

        public int Count { get { lock (m_parts) return m_parts.Count; } }

        public WebPart this[int index] { get { lock (m_parts) return m_parts[index].Item1; } }

        /// <summary>The web part with this ID ("g_..."), or with this storage key ("{guid}"); null if none.</summary>
        public WebPart this[string storageKey]
        {
            get
            {
                Guid key;
                if (Guid.TryParse(storageKey, out key)) return this[key];
                lock (m_parts) return m_parts.Select(p => p.Item1).FirstOrDefault(w => w.ID == storageKey);
            }
        }

        /// <summary>The web part whose ID ("g_" and the key, with underscores) carries this storage key, or null.</summary>
        public WebPart this[Guid storageKey]
        {
            get { lock (m_parts) return m_parts.Select(p => p.Item1).FirstOrDefault(w => w.ID == "g_" + storageKey.ToString().Replace('-', '_')); }
        }

        internal void Add(WebPart webPart, string zoneId, int zoneIndex)
        {
            lock (m_parts)
            {
                if (m_parts.Exists(p => p.Item1.ID == webPart.ID)) throw new SPException("A web part with the ID " + webPart.ID + " is already on the page.");
                m_parts.Add(Tuple.Create(webPart, zoneId, zoneIndex));
                m_parts.Sort((a, b) => a.Item2 == b.Item2 ? a.Item3.CompareTo(b.Item3) : string.CompareOrdinal(a.Item2, b.Item2));
            }
        }

        internal string ZoneOf(WebPart webPart)
        {
            lock (m_parts) return m_parts.Where(p => p.Item1 == webPart).Select(p => p.Item2).FirstOrDefault();
        }

        public IEnumerator<WebPart> GetEnumerator() { lock (m_parts) return m_parts.Select(p => p.Item1).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
