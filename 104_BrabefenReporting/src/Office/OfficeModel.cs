using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Brabefen.Reporting.Office
{
    /// <summary>An object that writes itself as XML.</summary>
    public interface IXmlable
    {
        string ToXML();
        void ToXML(XmlWriter xmlWriter);
    }

    public enum ChangeType
    {
        Added,
        Removed
    }

    public class DocRelationsException : Exception
    {
        public DocRelationsException(string message) : base(message)
        {
        }
    }

    /// <summary>Writes package parts as UTF-8 XML without a byte-order mark.</summary>
    public class OfficeXmlWriter : XmlTextWriter
    {
        public OfficeXmlWriter(Stream stream) : base(stream, new UTF8Encoding(false))
        {
        }
    }

    /// <summary>A piece of the document body; its parts (charts, hyperlink targets) need relationships.</summary>
    public interface IDocComponent
    {
        event Document.PartChangedHandler PartChanged;
        IList<OfficeDocPart> GetParts();
        void ToXML(DocRelationships docRelation, XmlWriter writer);
        bool IsEqual(object component);
    }

    /// <summary>A paragraph of runs (text, hyperlinks, page breaks).</summary>
    public class Section : IDocComponent
    {
        private readonly List<Run> m_runs = new List<Run>();

        public event Document.PartChangedHandler PartChanged;

        public void Add(Run run)
        {
            m_runs.Add(run);
            if (run is Hyperlink && PartChanged != null)
                PartChanged(run, ChangeType.Added);
        }

        public bool RemoveDocComponent(IDocComponent component)
        {
            return false;
        }

        public IList<OfficeDocPart> GetParts()
        {
            return m_runs.FindAll(r => r is Hyperlink).ConvertAll<OfficeDocPart>(r => r);
        }

        public void ToXML(DocRelationships docRelation, XmlWriter writer)
        {
            writer.WriteStartElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            foreach (Run run in m_runs)
                run.ToXML(docRelation, writer);
            writer.WriteEndElement();
        }

        public bool IsEqual(object component)
        {
            return ReferenceEquals(this, component);
        }
    }

    /// <summary>A picture stored in the package.</summary>
    public class Image : OfficeDocPart
    {
        public Image(string picturePath)
        {
            PicturePath = picturePath;
        }

        public string PicturePath { get; private set; }
        public override string ContentType { get { return "image/" + Path.GetExtension(PicturePath).TrimStart('.').ToLowerInvariant(); } }
        public override string EmbeddedResource { get { return string.Empty; } }
        public override string RelationshipType { get { return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"; } }
        public override string RelativePath { get { return "word\\media\\" + Path.GetFileName(PicturePath); } }
    }

    /// <summary>A chart part (word\charts\NAME.xml) shown inline in the body.</summary>
    public abstract class Chart : OfficeDocPart, IDocComponent
    {
        public const string CHART_NAMESPACE_URI = "http://schemas.openxmlformats.org/drawingml/2006/chart";

        protected Chart(string sName, string sTitle)
        {
            Name = sName;
            Title = sTitle;
            AutoGenerateSize = true;
            Width = 425;
            Length = 156;
        }

        public event Document.PartChangedHandler PartChanged;

        public string Name { get; private set; }
        public string Title { get; set; }

        /// <summary>Size in points, used when AutoGenerateSize is off.</summary>
        public double Width { get; set; }
        public double Length { get; set; }
        public bool AutoGenerateSize { get; set; }

        public override string ContentType { get { return "application/vnd.openxmlformats-officedocument.drawingml.chart+xml"; } }
        public override string RelationshipType { get { return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart"; } }
        public override string RelativePath { get { return "word\\charts\\" + Name + ".xml"; } }

        public IList<OfficeDocPart> GetParts()
        {
            return new List<OfficeDocPart> { this };
        }

        public abstract void ToXML(DocRelationships docRelation, XmlWriter writer);

        public virtual bool IsEqual(object component)
        {
            return ReferenceEquals(this, component);
        }

        /// <summary>The longest category label of the chart's data.</summary>
        public string GetLongestCatString()
        {
            XmlDocument chart = new XmlDocument();
            chart.LoadXml(ToXML());
            XmlNamespaceManager ns = new XmlNamespaceManager(chart.NameTable);
            ns.AddNamespace("c", CHART_NAMESPACE_URI);
            string longest = string.Empty;
            foreach (XmlNode value in chart.SelectNodes("//c:cat//c:v", ns))
                if (value.InnerText.Length > longest.Length)
                    longest = value.InnerText;
            return longest;
        }
    }

    /// <summary>The relationships of word\document.xml: rId1 is the font table, then one per added part.</summary>
    public class DocRelationships : OfficeDocPart
    {
        private const string PACKAGE_RELATIONSHIPS = "http://schemas.openxmlformats.org/package/2006/relationships";
        private readonly List<OfficeDocPart> m_parts = new List<OfficeDocPart>();

        public DocRelationships()
        {
            m_parts.Add(new FontTable());
        }

        public override string ContentType { get { return "application/vnd.openxmlformats-package.relationships+xml"; } }
        public override string EmbeddedResource { get { return string.Empty; } }
        public override string RelationshipType { get { return string.Empty; } }
        public override string RelativePath { get { return "word\\_rels\\document.xml.rels"; } }

        public IList<OfficeDocPart> Parts
        {
            get { return m_parts; }
        }

        public void AddRelation(OfficeDocPart part)
        {
            if (m_parts.Exists(p => p.RelativePath == part.RelativePath && p.GetType() != part.GetType()))
                throw new DocRelationsException("Another part already uses " + part.RelativePath);
            if (GetRIDByTarget(part.RelativePath) == 0)
                m_parts.Add(part);
        }

        public void RemoveRelation(OfficeDocPart part)
        {
            m_parts.Remove(part);
        }

        /// <summary>The relationship number of the part at this path (or hyperlink target); 0 when there is none.</summary>
        public int GetRIDByTarget(string target)
        {
            return m_parts.FindIndex(p => p.RelativePath == target) + 1;
        }

        public string GetTargetByRid(int iRid)
        {
            return iRid >= 1 && iRid <= m_parts.Count ? m_parts[iRid - 1].RelativePath : null;
        }

        public override void ToXML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartDocument(true);
            xmlWriter.WriteStartElement("Relationships", PACKAGE_RELATIONSHIPS);
            for (int i = 0; i < m_parts.Count; i++)
            {
                OfficeDocPart part = m_parts[i];
                xmlWriter.WriteStartElement("Relationship", PACKAGE_RELATIONSHIPS);
                xmlWriter.WriteAttributeString("Id", "rId" + (i + 1));
                xmlWriter.WriteAttributeString("Type", part.RelationshipType);
                if (part is Hyperlink)
                {
                    xmlWriter.WriteAttributeString("Target", part.RelativePath);
                    xmlWriter.WriteAttributeString("TargetMode", "External");
                }
                else
                    xmlWriter.WriteAttributeString("Target", part.RelativePath.Substring("word\\".Length).Replace('\\', '/'));
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
        }
    }
}
