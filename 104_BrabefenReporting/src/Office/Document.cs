using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.IO;

namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// This class represents a word document's document.xml
    /// </summary>
    public class Document : OfficeDocPart
    {
        private const string ROOT_RELATIONSHIPS = "Brabefen.Reporting.OfficeDocModel.Resources.word.document.xml";
        private const string ROOT_RELATIONSHIPS_RELATIVE_PATH = "word\\document.xml";
        private const string CHART_RUN_TEPMLATE = "Brabefen.Reporting.OfficeDocModel.Resources.template.chartRun.xml";
        private const string RELATIONSHIP_TYPE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private const string CONTENT_TYPE = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
        
        private DocRelationships m_docRelation;
        
        private DocComponentCollection m_docComponents;

        /// <summary>
        /// Constructor called with a docRelation.  The docRelation is call back when components added to the document are enumerated for relationship management.
        /// </summary>
        /// <param name="docRelation">A DocRelationships object.  The DocRelationships object is used to map doc component relationship ids to specific targets.</param>
        public Document(DocRelationships docRelation)
        {
            m_docRelation = docRelation;
        }

        /// <summary>
        /// The root relationships file.  Contains core package relationships to document, core properties, and other items at the package level.
        /// </summary>
        public override string EmbeddedResource
        {
            get
            {
                return ROOT_RELATIONSHIPS;
            }
        }

        /// <summary>
        /// The relative location within the package of this item
        /// </summary>
        public override string RelativePath
        {
            get
            {
                return ROOT_RELATIONSHIPS_RELATIVE_PATH;
            }
        }

        /// <summary>
        /// All the components that belong in the Document Xml.
        /// </summary>
        public DocComponentCollection Components
        {
            get
            {
                if (m_docComponents == null)
                {
                    m_docComponents = new DocComponentCollection();
                    m_docComponents.PartChangedEvent += On_Part_Changed;
                }
                return m_docComponents;
            }
            set
            {
                if (m_docComponents != null)
                    m_docComponents.PartChangedEvent -= On_Part_Changed;
                m_docComponents = value;
                if (m_docComponents != null)
                    m_docComponents.PartChangedEvent += On_Part_Changed;
            }
        }

        /// <summary>
        /// Callback when parts belonging to a component is added or removed. Part must not be assigned another relative path of a different image with the same name but different source file.
        /// </summary>
        /// <param name="part">The office part that has changed.</param>
        /// <param name="changeType">The change type that occurred.</param>
        public delegate void PartChangedHandler(OfficeDocPart part, ChangeType changeType);
        private void On_Part_Changed(OfficeDocPart part, ChangeType changedType)
        {
            if (changedType == ChangeType.Added)
            {
                if (part is Image && ContainsDiffImageOfSameName((Image)part))
                    throw new DocRelationsException("Two different images cannot have the same relative path");
                m_docRelation.AddRelation(part);

            }
            if (changedType == ChangeType.Removed)
                m_docRelation.RemoveRelation(part);
        }

        /// <summary>
        /// Determines if the document contains a different image. Some components hold multiple images.
        /// </summary>
        /// <param name="image">The image to check for in the document.</param>
        /// <returns>true if a different image was found, false otherwise.</returns>
        private bool ContainsDiffImageOfSameName(Image image)
        {
            IList<OfficeDocPart> parts;
            foreach (IDocComponent docCompare in m_docComponents)
            {
                parts = docCompare.GetParts();
                foreach (OfficeDocPart part in parts)
                {
                    if (part is Image && ((Image)part).RelativePath == image.RelativePath)
                        return ((Image)part).PicturePath != image.PicturePath;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a new component piece to the document xml.
        /// </summary>
        /// <param name="component">The component to be added to the document</param>
        public void AddDocComponent(IDocComponent component)
        {
            Components.Add(component);
        }

        /// <summary>
        /// Removes a doc component from the document xml.
        /// </summary>
        /// <param name="component">The Doc component to be removed from the doc object.</param>
        public void RemoveDocComponent(IDocComponent component)
        {
            if (component == null) return;
            IList<OfficeDocPart> parts = component.GetParts();
            for (int i = 0; i < parts.Count; i++)
                m_docRelation.RemoveRelation(parts[i]);
            component.PartChanged -= On_Part_Changed;
            if (!m_docComponents.Remove(component))
                foreach (IDocComponent docComponent in m_docComponents)
                    if (docComponent is Section)
                        if (((Section)docComponent).RemoveDocComponent(component)) break;
        }

        /// <summary>
        /// Writes the start element for a given node
        /// </summary>
        /// <param name="node">Node being written.</param>
        /// <param name="writer">The xmlwriter being written to.</param>
        private void WriteStartElement(XmlNode node, XmlWriter writer)
        {
            writer.WriteStartElement(node.Name);
            if (node.Attributes != null)
                foreach (XmlAttribute att in node.Attributes)
                    writer.WriteAttributeString(att.Name, att.Value);
        }

        /// <summary>
        /// Recursive call to write any child nodes.
        /// </summary>
        /// <param name="children">List of children xml nodes to write.</param>
        /// <param name="writer">The xmlwriter being written to.</param>
        private void WriteChildren(XmlNodeList children, XmlWriter writer)
        {
            foreach (XmlNode child in children)
            {
                WriteStartElement(child, writer);
                WriteChildren(child.ChildNodes, writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Called when the document is being saved
        /// </summary>
        /// <param name="writer">The xmlwriter being written to.</param>
        public override void ToXML(XmlWriter writer)
        {
            try
            {
                writer.WriteStartDocument(true);
                XmlNamespaceManager xmlnsmgr = new XmlNamespaceManager(XmlDoc.NameTable);
                xmlnsmgr.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                XmlNode root = XmlDoc.SelectSingleNode("//w:document", xmlnsmgr);
                WriteStartElement(root, writer);
                foreach (XmlNode child in root.ChildNodes)
                {
                    WriteStartElement(child, writer);
                    if (child.Name == "w:body")
                        foreach (IDocComponent component in Components)
                            component.ToXML(m_docRelation, writer);
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// The relationship type of the document xml.
        /// </summary>
        public override string RelationshipType
        {
            get
            {
                return RELATIONSHIP_TYPE;
            }
        }

        public override string ContentType
        {
            get { return CONTENT_TYPE; }
        }

        #region IsEqual stuff

        /// <summary>
        /// Called from OfficeDocModel, needed to check if Office doc is equal without Xml paths being changed.
        /// </summary>
        /// <param name="obj">Object to compare to </param>
        /// <returns></returns>
        public override bool IsContentEqual(object obj)
        {
            if (obj is Document)
            {
                #region we are comparing the two documents.
                Document iDoc = (Document)obj;
                if (iDoc == null)
                    return false;
                if (m_docComponents == null)
                    return iDoc.m_docComponents == null;
                if (iDoc.m_docComponents == null || m_docComponents.Count != iDoc.m_docComponents.Count)
                    return false;
                for (int i = 0; i < m_docComponents.Count; i++)
                    if (!m_docComponents[i].IsEqual(iDoc.m_docComponents[i]))
                        return false;
                return true;
                #endregion
            }
            return false;
        }

       

        /// <summary>
        /// Scans and maps rIDs
        /// </summary>
        /// <param name="testXml"></param>
        /// <param name="mappedRIDs"></param>
        private void MapRIDS(XmlNode testXml, Dictionary<string, string> mappedRIDs)
        {
            foreach (XmlNode cNode in testXml.ChildNodes)
            {
                if (cNode.HasChildNodes)
                    MapRIDS(cNode, mappedRIDs);
                
                if (cNode.Attributes != null && cNode.Attributes["r:id"] != null && mappedRIDs.ContainsKey(cNode.Attributes["r:id"].Value))
                    cNode.Attributes["r:id"].Value = mappedRIDs[cNode.Attributes["r:id"].Value];
            }
        }

        /// <summary>
        /// Maps RIDs for document equality testing
        /// </summary>
        /// <param name="sRootPath">Root path to work with</param>
        /// <returns>Dictionary containing mapped IDs</returns>
        private Dictionary<string, string> createRIDMapping(string sRootPath)
        {
            string testFile = Path.Combine(sRootPath, m_docRelation.RelativePath);
            Dictionary<string, string> mappedRIDs = new Dictionary<string, string>();
            if (File.Exists(testFile))
            {
                XmlDocument testXml = new XmlDocument();
                testXml.Load(testFile);
                XmlNamespaceManager xmlnsmgr2 = new XmlNamespaceManager(testXml.NameTable);
                xmlnsmgr2.AddNamespace("r", "http://schemas.openxmlformats.org/package/2006/relationships");
                int iRid = 1;
                string targetValue = m_docRelation.GetTargetByRid(iRid);
                while (!String.IsNullOrEmpty(targetValue))
                {
                    #region create mapping
                    targetValue = targetValue.Replace(RelativePath.Substring(0, RelativePath.LastIndexOf('\\') + 1), "");
                    targetValue = targetValue.Replace("\\", "/");
                    XmlNode rNameNode = testXml.SelectSingleNode("//r:Relationships//r:Relationship[@Target=\"" + targetValue + "\"]", xmlnsmgr2);
                    if (rNameNode != null)
                    {
                        string sID = rNameNode.Attributes["Id"].Value;
                        mappedRIDs.Add(sID, "rId" + iRid);
                    }
                    iRid++;
                    targetValue = m_docRelation.GetTargetByRid(iRid);
                    #endregion
                }
            }
            return mappedRIDs;
        }
        #endregion


        /// <summary>
        /// Returns a document run xml for insertion into the content controls, needs to be fed a chart relationship id.
        /// </summary>
        /// <returns></returns>
        public static XmlNode GetChartInsertionXml()
        {
            XmlDocument xdoc = new XmlDocument();
            using (Stream oDocStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CHART_RUN_TEPMLATE))
                xdoc.Load(oDocStream);
            XmlNamespaceManager nsDoc = new XmlNamespaceManager(xdoc.NameTable);
            nsDoc.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            return xdoc.SelectSingleNode("//w:r", nsDoc);
        }

    }//end of Document class
}//end of namespace Brabefen.Reporting.Office
