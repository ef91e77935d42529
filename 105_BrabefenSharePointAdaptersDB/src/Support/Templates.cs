using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brabefen.SharePoint.Adapters.DB
{
    /// <summary>
    /// Finds the template folder: Bin = "Template" beside this assembly, My = the user's application data,
    /// Other = the custom path; under it a folder per SharePoint major version. A missing folder means no templates.
    /// </summary>
    internal static class TemplateFolder
    {
        public static string Get(Enum location, SharePointVersion version, string customPath)
        {
            string root;
            switch (location.ToString())
            {
                case "Bin": root = Path.Combine(Path.GetDirectoryName(typeof(TemplateFolder).Assembly.Location), "Template"); break;
                case "My": root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brabefen", "Template"); break;
                default: root = customPath ?? ""; break;
            }
            return Path.Combine(root, version.MajorVersion.ToString());
        }

        public static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.Exists(file) ? File.ReadAllText(file) : "<Templates />");
            return doc;
        }
    }

    /// <summary>A list template: its field and view definitions.</summary>
    public class SPListTemplate
    {
        internal SPListTemplate(XmlNode templateXml)
        {
            TemplateXml = templateXml;
        }

        public XmlNode TemplateXml { get; private set; }

        public XmlNode FieldsXML
        {
            get { return TemplateXml.SelectSingleNode("Fields") ?? TemplateXml.OwnerDocument.CreateElement("Fields"); }
        }

        public XmlNode ViewXML
        {
            get { return TemplateXml.SelectSingleNode("Views") ?? TemplateXml.OwnerDocument.CreateElement("Views"); }
        }
    }

    public class SPListTemplateCollection
    {
        private readonly List<SPListTemplate> m_templates;

        internal SPListTemplateCollection(XmlDocument templates)
        {
            m_templates = templates.SelectNodes("//ListTemplate").Cast<XmlNode>().Select(n => new SPListTemplate(n)).ToList();
        }

        /// <summary>The template of that type number (and feature, when given), or null.</summary>
        public SPListTemplate FindByTemplateID(int templateId, string featureId)
        {
            return m_templates.FirstOrDefault(t => t.TemplateXml.Attributes["Type"] != null && t.TemplateXml.Attributes["Type"].Value == templateId.ToString()
                && (string.IsNullOrEmpty(featureId) || t.TemplateXml.Attributes["FeatureId"] == null || string.Equals(t.TemplateXml.Attributes["FeatureId"].Value.Trim('{', '}'), featureId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Replaces $Resources:file,key; references in view XML with the key's name.</summary>
        public static string ResolveViewLocalizationReferences(string viewXml)
        {
            return Regex.Replace(viewXml ?? "", @"\$Resources:[^,;""]*,([^;""]*);?", "$1");
        }
    }

    public class SPListTemplateResourceManager
    {
        private readonly string m_folder;

        public SPListTemplateResourceManager(TemplateResourceLocation location, SharePointVersion version, bool isPortal2003, string customPath)
        {
            m_folder = TemplateFolder.Get(location, version, customPath);
        }

        public SPListTemplateCollection GetListTemplates()
        {
            return new SPListTemplateCollection(TemplateFolder.Load(Path.Combine(m_folder, "ListTemplates.xml")));
        }
    }

    /// <summary>Web-part page templates, one file per template number (WebPartPages\N.aspx, Dashboards\N.aspx).</summary>
    public class WebPartTemplateResourceManager
    {
        private readonly string m_folder;

        public WebPartTemplateResourceManager(WebPartTemplateResourceLocation location, SharePointVersion version, string customPath)
        {
            m_folder = TemplateFolder.Get(location, version, customPath);
        }

        public byte[] GetTemplate(int templateId)
        {
            return Read(Path.Combine(m_folder, "WebPartPages", templateId + ".aspx"));
        }

        public byte[] GetDashboardTemplate(int templateId)
        {
            return Read(Path.Combine(m_folder, "Dashboards", templateId + ".aspx"));
        }

        private static byte[] Read(string file)
        {
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
    }

    /// <summary>The built-in content types and site columns (ContentTypeResources.xml).</summary>
    public class ContentTypeResourceManager
    {
        private readonly XmlDocument m_resources;

        public ContentTypeResourceManager(TemplateResourceLocation location, SharePointVersion version, string customPath)
        {
            m_resources = TemplateFolder.Load(Path.Combine(TemplateFolder.Get(location, version, customPath), "ContentTypeResources.xml"));
        }

        public XmlNode GetContentType(string contentTypeId)
        {
            return m_resources.SelectNodes("//ContentType").Cast<XmlNode>().FirstOrDefault(n => n.Attributes["ID"] != null && string.Equals(n.Attributes["ID"].Value, contentTypeId, StringComparison.OrdinalIgnoreCase));
        }

        public XmlNode GetSiteColumnNode(Guid fieldId)
        {
            return m_resources.SelectNodes("//Field").Cast<XmlNode>().FirstOrDefault(n => n.Attributes["ID"] != null && string.Equals(n.Attributes["ID"].Value.Trim('{', '}'), fieldId.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
