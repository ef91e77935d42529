using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Brabefen.Reporting.Actions;

namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// A Word (.docx) package being built for a report: the main document, its relationships and the parts they
    /// name. Save writes the Office Open XML zip.
    /// </summary>
    public class OfficeDocPackage : IDisposable
    {
        private readonly DocRelationships m_relationships = new DocRelationships();
        private readonly Document m_document;

        public OfficeDocPackage(ReportAction action)
        {
            Action = action;
            m_document = new Document(m_relationships);
        }

        public ReportAction Action { get; private set; }

        public Document Document
        {
            get { return m_document; }
        }

        public DocRelationships Relationships
        {
            get { return m_relationships; }
        }

        public void Save(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                WriteEntry(zip, "[Content_Types].xml", WriteContentTypes);
                WriteEntry(zip, "_rels/.rels", writer =>
                {
                    writer.WriteStartDocument(true);
                    writer.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
                    writer.WriteStartElement("Relationship", "http://schemas.openxmlformats.org/package/2006/relationships");
                    writer.WriteAttributeString("Id", "rId1");
                    writer.WriteAttributeString("Type", m_document.RelationshipType);
                    writer.WriteAttributeString("Target", "word/document.xml");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                });
                WriteEntry(zip, EntryName(m_document), m_document.ToXML);
                WriteEntry(zip, EntryName(m_relationships), m_relationships.ToXML);
                foreach (OfficeDocPart part in m_relationships.Parts)
                {
                    if (part is Hyperlink)
                        continue;
                    if (part is Image)
                        zip.CreateEntryFromFile(((Image)part).PicturePath, EntryName(part));
                    else
                        WriteEntry(zip, EntryName(part), part.ToXML);
                }
            }
        }

        private void WriteContentTypes(XmlWriter writer)
        {
            const string ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            writer.WriteStartDocument(true);
            writer.WriteStartElement("Types", ns);
            foreach (string[] type in new[] { new[] { "rels", "application/vnd.openxmlformats-package.relationships+xml" }, new[] { "xml", "application/xml" } })
            {
                writer.WriteStartElement("Default", ns);
                writer.WriteAttributeString("Extension", type[0]);
                writer.WriteAttributeString("ContentType", type[1]);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("Override", ns);
            writer.WriteAttributeString("PartName", "/" + EntryName(m_document));
            writer.WriteAttributeString("ContentType", m_document.ContentType);
            writer.WriteEndElement();
            foreach (OfficeDocPart part in m_relationships.Parts)
            {
                if (part is Hyperlink)
                    continue;
                writer.WriteStartElement("Override", ns);
                writer.WriteAttributeString("PartName", "/" + EntryName(part));
                writer.WriteAttributeString("ContentType", part.ContentType);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        private static string EntryName(OfficeDocPart part)
        {
            return part.RelativePath.Replace('\\', '/');
        }

        private static void WriteEntry(ZipArchive zip, string name, Action<XmlWriter> write)
        {
            using (Stream stream = zip.CreateEntry(name).Open())
            using (OfficeXmlWriter writer = new OfficeXmlWriter(stream))
                write(writer);
        }

        public void Dispose()
        {
        }
    }
}
