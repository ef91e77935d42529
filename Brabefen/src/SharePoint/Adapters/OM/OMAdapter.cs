using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Brabefen.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Brabefen.SharePoint.Adapters.OM
{
    /// <summary>Reaches a site of the local farm through SharePoint's server object model.</summary>
    [AdapterSupports(AdapterSupportedFlags.ReadData | AdapterSupportedFlags.WriteData | AdapterSupportedFlags.Copy)]
    [AdapterShortName("OM")]
    [AdapterDisplayName("SharePoint Object Model")]
    public class OMAdapter : SharePointAdapter, ISharePointReader, ISharePointWriter
    {
        public OMAdapter()
        {
        }

        public OMAdapter(string url, Credentials credentials)
        {
            Url = url;
            m_credentials = credentials ?? new Credentials();
        }

        public override string ServerDisplayName
        {
            get { return new Uri(Url).Host; }
        }

        public override ISharePointReader Reader
        {
            get { return this; }
        }

        public override ISharePointWriter Writer
        {
            get { return this; }
        }

        public override void CheckConnection()
        {
            using (new Microsoft.SharePoint.SPSite(Url))
            {
            }
        }

        public override SharePointAdapter Clone()
        {
            return new OMAdapter(Url, m_credentials);
        }

        private T InWeb<T>(Func<Microsoft.SharePoint.SPWeb, T> read)
        {
            using (var site = new Microsoft.SharePoint.SPSite(Url))
            using (var web = site.OpenWeb())
                return read(web);
        }

        private T InList<T>(string listID, Func<Microsoft.SharePoint.SPList, T> read)
        {
            return InWeb(web =>
            {
                var list = web.Lists.FirstOrDefault(l => l.ID.ToString().Equals(listID.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ArgumentException("List " + listID + " does not exist at " + Url);
                return read(list);
            });
        }

        public string GetSharePointVersion()
        {
            return SPFarm.Local.BuildVersion.ToString();
        }

        public string GetWeb(bool bFetchFullXml)
        {
            return InWeb(web => new XElement("Web", new XAttribute("Title", web.Title), new XAttribute("Url", web.Url)).ToString());
        }

        public string GetSubWebs()
        {
            return InWeb(web => new XElement("Webs", web.Webs.Select(w => new XElement("Web", new XAttribute("Title", w.Title), new XAttribute("Url", w.Url)))).ToString());
        }

        public string GetLists()
        {
            return InWeb(web => new XElement("Lists", web.Lists.Select(ListXml)).ToString());
        }

        public string GetList(string sListID)
        {
            return InList(sListID, list => ListXml(list).ToString());
        }

        private static XElement ListXml(Microsoft.SharePoint.SPList list)
        {
            return new XElement("List", new XAttribute("ID", list.ID.ToString("B")), new XAttribute("Title", list.Title), new XAttribute("Name", list.Title),
                new XAttribute("Url", list.Title), new XAttribute("BaseType", list.BaseType), new XAttribute("ItemCount", list.Items.Count));
        }

        public string GetFields(string sListID, bool bGetAllAvailableFields)
        {
            return InList(sListID, list => new XElement("Fields", list.Fields.Select(f => XElement.Parse(f.SchemaXml))).ToString());
        }

        public string GetListItems(string sListID, string sIDs, string sFields, string sParentFolder, bool bRecursive, ListItemQueryType itemTypes, string sListSettings, GetListItemOptions getOptions)
        {
            return InList(sListID, list =>
            {
                var ids = string.IsNullOrEmpty(sIDs) ? null : sIDs.Split(',').Select(int.Parse).ToList();
                return new XElement("ListItems", list.Items.Where(i => ids == null || ids.Contains(i.ID)).Select(i => ItemXml(list, i))).ToString();
            });
        }

        private static XElement ItemXml(Microsoft.SharePoint.SPList list, Microsoft.SharePoint.SPListItem item)
        {
            XElement xml = new XElement("ListItem", new XAttribute("ID", item.ID));
            if (item.File != null)
            {
                xml.Add(new XAttribute("FileLeafRef", item.File.Name), new XAttribute("FileDirRef", list.Title), new XAttribute("DocId", item.ID));
            }
            foreach (string field in item.FieldNames)
                xml.SetAttributeValue(field, Convert.ToString(item[field]));
            return xml;
        }

        public string GetSiteUsers()
        {
            return InWeb(web => web.SiteUsers.Xml);
        }

        public byte[] GetDocument(string docId, string fileDirRef, string fileLeafRef, int level)
        {
            return InWeb(web =>
            {
                var file = web.Lists[fileDirRef].RootFolder.Files.FirstOrDefault(f => string.Equals(f.Name, fileLeafRef, StringComparison.OrdinalIgnoreCase));
                if (file == null)
                    throw new FileNotFoundException("No document " + fileDirRef + "/" + fileLeafRef);
                return file.OpenBinary();
            });
        }

        public string AddListItem(string sListID, string sParentFolder, string sListItemXML)
        {
            return InList(sListID, list =>
            {
                var item = list.Items.Add();
                SetFields(item, sListItemXML);
                item.Update();
                return ItemXml(list, item).ToString();
            });
        }

        public string UpdateListItem(string sListID, string sParentFolder, int iItemID, string sListItemXML)
        {
            return InList(sListID, list =>
            {
                var item = list.Items.GetItemById(iItemID);
                SetFields(item, sListItemXML);
                item.Update();
                return ItemXml(list, item).ToString();
            });
        }

        public string AddDocument(string sListID, string sParentFolder, string sListItemXML, byte[] content, AddDocumentOptions options)
        {
            return InList(sListID, list =>
            {
                XElement xml = XElement.Parse(sListItemXML);
                var file = list.RootFolder.Files.Add((string)xml.Attribute("FileLeafRef"), content ?? new byte[0], options != null && options.Overwrite);
                SetFields(file.Item, sListItemXML);
                file.Item.Update();
                return ItemXml(list, file.Item).ToString();
            });
        }

        /// <summary>Copies the XML's field values onto the item; system fields stay as the target sets them.</summary>
        private static void SetFields(Microsoft.SharePoint.SPListItem item, string listItemXml)
        {
            foreach (XAttribute value in XElement.Parse(listItemXml).Attributes())
            {
                string name = value.Name.LocalName;
                if (name != "ID" && name != "FileLeafRef" && name != "FileDirRef" && name != "DocId")
                    item[name] = value.Value;
            }
        }
    }
}
