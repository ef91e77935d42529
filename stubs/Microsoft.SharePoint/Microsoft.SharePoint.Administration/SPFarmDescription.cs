// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The host's part in a process that SharePoint does not host: the farm that <see cref="SPFarm.Local"/> gives when no
    /// code set one, read from SharePointFarm.xml beside the process (the application base folder). For example:
    /// <code>
    /// &lt;Farm BuildVersion="14.0.7015.1000" Id="{5d7c0c55-7a7e-4c4f-9a40-1f2e3d4c5b6a}"&gt;
    ///   &lt;WebApplication Url="http://127.0.0.1:8080/" Name="SharePoint - 8080"&gt;
    ///     &lt;Site Url="http://127.0.0.1:8080/sites/team" Title="Team"&gt; (users, groups, lists... as below) &lt;/Site&gt;
    ///   &lt;/WebApplication&gt;
    ///   &lt;BdcService&gt; &lt;LobSystem Name="CrmDb"&gt; &lt;LobSystemInstance Name="CrmDbInstance" /&gt; &lt;Entity ...&gt; &lt;/LobSystem&gt; &lt;/BdcService&gt;
    /// &lt;/Farm&gt;
    /// </code>
    /// (the sample stubs/Microsoft.SharePoint/SharePointFarm.xml holds every element).
    /// The farm has this machine as its one server, one content web service and the central administration service; a web application (named
    /// "SharePoint - port" unless a Name is given) has its URL as its default-zone alternate URL; a site collection has a
    /// root web of the title. A Site or Web element holds the web's users and groups (the site collection's), permission
    /// levels, role assignments (also given as the web's permissions), site columns (Field: its schema), content types,
    /// lists and subwebs; a List its columns, content types, folders, items (attributes: field values) and files (text:
    /// content), each element's attributes as the object model names them. An Entity has its Identifier and Column
    /// elements (Name, Type: a .NET type name, System.String by default), MethodInstance elements (Name, Type: Finder or
    /// SpecificFinder) with WildcardFilter/ComparisonFilter (Name, Field, Operator, Value) and LimitFilter (Name, Value)
    /// elements, and Row elements (attributes: column values). A farm without an Id gets a new one at each start.
    /// </summary>
    internal static class SPFarmDescription
    {
        internal const string FileName = "SharePointFarm.xml";

        /// <summary>The farm the file beside the process describes, or null without the file.</summary>
        internal static SPFarm Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (!File.Exists(path)) return null;
            XElement root = XDocument.Load(path).Root;
            var farm = new SPFarm(new Version((string)root.Attribute("BuildVersion") ?? "15.0.0.0"));
            if (root.Attribute("Id") != null) farm.Id = new Guid((string)root.Attribute("Id"));
            var service = new SPWebService();
            farm.Services.Add(service);
            farm.Services.Add(new SPWebService { Name = "WSS_Administration" }); // every farm has its central administration service
            // This machine is a server of the farm, running the farm's timer service.
            farm.TimerService.TypeName = "Microsoft SharePoint Foundation Timer";
            var server = new SPServer(Environment.MachineName);
            farm.Servers.Add(server);
            server.ServiceInstances.Add(new SPServiceInstance { TypeName = farm.TimerService.TypeName });
            foreach (XElement application in root.Elements("WebApplication"))
            {
                var url = new Uri((string)application.Attribute("Url"));
                var webApplication = new SPWebApplication((string)application.Attribute("Name") ?? "SharePoint - " + url.Port);
                service.WebApplications.Add(webApplication);
                var urls = new SPAlternateUrlCollection(webApplication.Name) { new SPAlternateUrl(url.GetLeftPart(UriPartial.Authority), SPUrlZone.Default) };
                farm.AlternateUrlCollections.Add(urls);
                foreach (XElement site in application.Elements("Site"))
                {
                    SPWeb web = webApplication.Sites.Add((string)site.Attribute("Url")).RootWeb;
                    web.Title = (string)site.Attribute("Title");
                    LoadWeb(web, site);
                }
            }
            foreach (XElement bdc in root.Elements("BdcService"))
                farm.Services.Add(LoadBdc(bdc));
            return farm;
        }

        private static void LoadWeb(SPWeb web, XElement xml)
        {
            foreach (XElement user in xml.Elements("User"))
                web.SiteUsers.Add(new SPUser((int)user.Attribute("ID"), (string)user.Attribute("LoginName"), (string)user.Attribute("Name"))
                    { Email = (string)user.Attribute("Email"), IsSiteAdmin = Flag(user, "IsSiteAdmin") });
            foreach (XElement group in xml.Elements("Group"))
            {
                var spGroup = new SPGroup((int)group.Attribute("ID"), (string)group.Attribute("Name")) { Description = (string)group.Attribute("Description") };
                foreach (XElement member in group.Elements("Member")) spGroup.AddUser(web.SiteUsers[(string)member.Attribute("LoginName")]);
                web.SiteGroups.Add(spGroup);
            }
            foreach (XElement role in xml.Elements("RoleDefinition"))
                web.RoleDefinitions.Add(new SPRoleDefinition
                {
                    Id = (int?)role.Attribute("ID") ?? 0, Name = (string)role.Attribute("Name"), Description = (string)role.Attribute("Description"),
                    Type = (SPRoleType)Enum.Parse(typeof(SPRoleType), (string)role.Attribute("Type") ?? "None"),
                    BasePermissions = (SPBasePermissions)((ulong?)role.Attribute("BasePermissions") ?? 0),
                });
            foreach (XElement assignment in xml.Elements("RoleAssignment"))
            {
                string name = (string)assignment.Attribute("Member");
                SPPrincipal member = (SPPrincipal)web.SiteUsers.Find(u => string.Equals(u.LoginName, name, StringComparison.OrdinalIgnoreCase)) ?? web.SiteGroups[name];
                SPRoleDefinition role = web.RoleDefinitions[(string)assignment.Attribute("Role")];
                var spAssignment = new SPRoleAssignment(member);
                spAssignment.RoleDefinitionBindings.Add(role);
                web.RoleAssignments.Add(spAssignment);
                web.Permissions.Add(new SPPermission(member.ID, member.LoginName, role.Name, (long)role.BasePermissions));
            }
            foreach (XElement field in xml.Elements("Field")) web.Fields.AddFieldAsXml(field.ToString(SaveOptions.DisableFormatting));
            foreach (XElement contentType in xml.Elements("ContentType")) web.ContentTypes.Add(ContentType(contentType));
            foreach (XElement list in xml.Elements("List"))
            {
                SPList spList = web.Lists[web.Lists.Add((string)list.Attribute("Title"), (string)list.Attribute("Description"), (string)list.Attribute("Url"),
                    null, (int?)list.Attribute("Template") ?? 100, "100")];
                foreach (XElement field in list.Elements("Field")) spList.Fields.AddFieldAsXml(field.ToString(SaveOptions.DisableFormatting));
                foreach (XElement contentType in list.Elements("ContentType")) spList.ContentTypes.Add(ContentType(contentType));
                LoadFolder(spList, spList.RootFolder, list);
            }
            foreach (XElement sub in xml.Elements("Web"))
            {
                SPWeb subweb = web.Webs.Add((string)sub.Attribute("Url"), (string)sub.Attribute("Title"), (string)sub.Attribute("Description"), 1033, "STS", false, false);
                LoadWeb(subweb, sub);
            }
        }

        /// <summary>The folder's items, files and subfolders.</summary>
        private static void LoadFolder(SPList list, SPFolder folder, XElement xml)
        {
            foreach (XElement element in xml.Elements())
            {
                SPListItem item;
                if (element.Name == "Item") item = list.Items.Add(folder == list.RootFolder ? null : folder.Url, SPFileSystemObjectType.File);
                else if (element.Name == "File") item = folder.Files.Add((string)element.Attribute("Name"), Encoding.UTF8.GetBytes(element.Value), true).Item;
                else
                {
                    if (element.Name == "Folder") LoadFolder(list, folder.SubFolders.Add((string)element.Attribute("Name")), element);
                    continue;
                }
                foreach (XAttribute value in element.Attributes().Where(a => element.Name != "File" || a.Name != "Name"))
                    item[value.Name.LocalName] = value.Value;
                item.Update();
            }
        }

        private static SPContentType ContentType(XElement xml)
        {
            return new SPContentType((string)xml.Attribute("ID"), (string)xml.Attribute("Name")) { Group = (string)xml.Attribute("Group") };
        }

        private static bool Flag(XElement xml, string name)
        {
            return string.Equals((string)xml.Attribute(name), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The BDC service: each LOB system's external content types with their columns (identifiers first), method
        /// instances and rows.</summary>
        private static BdcService LoadBdc(XElement xml)
        {
            var service = new BdcService();
            foreach (XElement system in xml.Elements("LobSystem"))
            {
                var lobSystem = new LobSystem((string)system.Attribute("Name"), system.Elements("LobSystemInstance").Select(i => (string)i.Attribute("Name")).ToArray());
                foreach (XElement entity in system.Elements("Entity"))
                {
                    var spEntity = new Entity((string)entity.Attribute("Namespace"), (string)entity.Attribute("Name"), lobSystem,
                        entity.Elements("Identifier").Select(i => (string)i.Attribute("Name")).ToArray());
                    foreach (XElement column in entity.Elements().Where(e => e.Name == "Identifier" || e.Name == "Column"))
                        spEntity.Items.Columns.Add((string)column.Attribute("Name"), Type.GetType((string)column.Attribute("Type") ?? "System.String", true));
                    foreach (XElement method in entity.Elements("MethodInstance"))
                        spEntity.AddMethodInstance(new MethodInstance((string)method.Attribute("Name"),
                            (MethodInstanceType)Enum.Parse(typeof(MethodInstanceType), (string)method.Attribute("Type")), method.Elements().Select(Filter).ToArray()));
                    foreach (XElement row in entity.Elements("Row"))
                    {
                        var values = spEntity.Items.NewRow();
                        foreach (XAttribute value in row.Attributes())
                            values[value.Name.LocalName] = Convert.ChangeType(value.Value, spEntity.Items.Columns[value.Name.LocalName].DataType, CultureInfo.InvariantCulture);
                        spEntity.Items.Rows.Add(values);
                    }
                    service.Catalog.Entities.Add(spEntity);
                }
            }
            return service;
        }

        private static IFilter Filter(XElement xml)
        {
            string name = (string)xml.Attribute("Name");
            if (xml.Name == "LimitFilter") return new LimitFilter(name, (uint)xml.Attribute("Value"));
            var comparator = (ComparisonFilter.Comparator)Enum.Parse(typeof(ComparisonFilter.Comparator), (string)xml.Attribute("Operator") ?? "Equals");
            var filter = xml.Name == "WildcardFilter" ? new WildcardFilter(name, (string)xml.Attribute("Field"), comparator)
                : new ComparisonFilter(name, (string)xml.Attribute("Field"), comparator);
            filter.Value = (string)xml.Attribute("Value");
            return filter;
        }
    }
}
