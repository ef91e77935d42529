using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;

namespace MetabaseDataTypes.Tests
{
    /// <summary>
    /// A SharePoint 2010 site as an adapter serves it: the lists Tasks and Customers, site and list columns, a term
    /// store with one term set and a BCS external content type, all answered from XML made here.
    /// </summary>
    [AdapterShortName("MetabaseTest")]
    public class TestSiteAdapter : SharePointAdapter, ISharePointReader, ITaxonomyReader, IBcsReader
    {
        public const string SiteUrl = "http://127.0.0.1:8080/sites/team";
        public static readonly Guid WebId = Guid.NewGuid(), TasksId = Guid.NewGuid(), CustomersId = Guid.NewGuid();
        public static readonly Guid StatusId = Guid.NewGuid(), PriorityId = Guid.NewGuid(), CustomerId = Guid.NewGuid();
        public static readonly Guid StoreId = Guid.NewGuid(), GroupId = Guid.NewGuid(), ColoursId = Guid.NewGuid();
        public static readonly Guid RedId = Guid.NewGuid(), DarkRedId = Guid.NewGuid(), BlueId = Guid.NewGuid();
        public static int TermReads;

        public override ISharePointReader Reader { get { return this; } }
        public override ISharePointWriter Writer { get { return null; } }
        public override void CheckConnection() { }
        public override SharePointAdapter Clone() { return new TestSiteAdapter { Url = Url }; }

        public string GetSharePointVersion() { return "14.0.7015.1000"; }
        public string GetWeb(bool bFetchFullXml) { return new XElement("Web", new XAttribute("Title", "Team"), new XAttribute("ID", WebId.ToString("B")), new XAttribute("Url", Url)).ToString(); }
        public string GetSubWebs() { return "<Webs />"; }
        public string GetList(string sListID) { throw new NotSupportedException(); }
        public string GetSiteUsers() { throw new NotSupportedException(); }
        public byte[] GetDocument(string docId, string fileDirRef, string fileLeafRef, int level) { throw new NotSupportedException(); }

        public string GetLists()
        {
            return new XElement("Lists", List(TasksId, "Tasks"), List(CustomersId, "Customers")).ToString();
        }

        private static XElement List(Guid id, string title)
        {
            return new XElement("List", new XAttribute("ID", id.ToString("B")), new XAttribute("Title", title), new XAttribute("Name", title), new XAttribute("Url", title));
        }

        public string GetFields(string sListID, bool bGetAllAvailableFields)
        {
            if (sListID == null)
                return new XElement("Fields", Choice(StatusId, "Status", "Choice", "Open", "Open", "Closed")).ToString();
            if (new Guid(sListID) == TasksId)
                return new XElement("Fields",
                    new XElement("Field", new XAttribute("ID", Guid.NewGuid().ToString("B")), new XAttribute("Type", "Text"), new XAttribute("Name", "Title")),
                    Choice(PriorityId, "Priority", "MultiChoice", "Normal", "High", "Normal", "Low"),
                    new XElement("Field", new XAttribute("ID", CustomerId.ToString("B")), new XAttribute("Type", "Lookup"), new XAttribute("Name", "Customer"),
                        new XAttribute("List", CustomersId.ToString("B")), new XAttribute("ShowField", "Title"), new XAttribute("WebId", WebId.ToString()),
                        new XAttribute("SourceID", WebId.ToString("B")))).ToString();
            return "<Fields />";
        }

        private static XElement Choice(Guid id, string name, string type, string defaultValue, params string[] choices)
        {
            return new XElement("Field", new XAttribute("ID", id.ToString("B")), new XAttribute("Type", type), new XAttribute("Name", name),
                new XAttribute("DisplayName", name), new XAttribute("FillInChoice", "TRUE"), new XElement("Default", defaultValue),
                new XElement("CHOICES", choices.Select(c => new XElement("CHOICE", c))));
        }

        public string GetListItems(string sListID, string sIDs, string sFields, string sParentFolder, bool bRecursive, ListItemQueryType itemTypes, string sListSettings, GetListItemOptions getOptions)
        {
            if (new Guid(sListID) != CustomersId)
                return "<ListItems />";
            return new XElement("ListItems", new XElement("ListItem", new XAttribute("ID", 1), new XAttribute("Title", "Fabrikam")),
                new XElement("ListItem", new XAttribute("ID", 2), new XAttribute("Title", "Contoso"))).ToString();
        }

        public string GetTermStores()
        {
            return new XElement("TermStores", new XElement("TermStore", new XAttribute("Id", StoreId), new XAttribute("Name", "Managed Metadata"),
                new XElement("Group", new XAttribute("Id", GroupId), new XAttribute("Name", "Corporate"),
                    new XElement("TermSet", new XAttribute("Id", ColoursId), new XAttribute("Name", "Colours"))))).ToString();
        }

        public string GetTerms(string sTermStoreId, string sTermSetId)
        {
            Interlocked.Increment(ref TermReads);
            return new XElement("Terms", Term(RedId, "Red", null), Term(DarkRedId, "Dark red", RedId), Term(BlueId, "Blue", null)).ToString();
        }

        private static XElement Term(Guid id, string name, Guid? parent)
        {
            return new XElement("Term", new XAttribute("Id", id), new XAttribute("Name", name), parent == null ? null : new XAttribute("ParentId", parent));
        }

        public string GetExternalContentTypes()
        {
            return new XElement("ExternalContentTypes", new XElement("ExternalContentType", new XAttribute("Namespace", "Lab.Crm"), new XAttribute("Name", "Customer"),
                new XAttribute("DisplayName", "Customer (Lab.Crm)"), new XElement("Field", new XAttribute("Name", "CustomerId")), new XElement("Field", new XAttribute("Name", "Name")))).ToString();
        }

        public string GetExternalItems(string sNamespace, string sName, string sFinderOperation)
        {
            return new XElement("ExternalItems", Item("__bk1", "1", "Contoso"), Item("__bk2", "2", "Fabrikam")).ToString();
        }

        private static XElement Item(string bdcIdentity, string id, string name)
        {
            return new XElement("ExternalItem", new XAttribute("BdcIdentity", bdcIdentity), new XAttribute("Identity", id),
                new XElement("Field", new XAttribute("Name", "CustomerId"), new XAttribute("Value", id)), new XElement("Field", new XAttribute("Name", "Name"), new XAttribute("Value", name)));
        }

        /// <summary>The site, open in the explorer as the connection dialogs expect (once per test run).</summary>
        public static SPWeb OpenSite()
        {
            lock (Settings.ActiveConnections)
            {
                SPWeb web = Settings.ActiveConnections.OfType<SPWeb>().FirstOrDefault();
                if (web == null)
                    Settings.ActiveConnections.Add(web = new SPWeb(new TestSiteAdapter { Url = SiteUrl }));
                return web;
            }
        }
    }
}
