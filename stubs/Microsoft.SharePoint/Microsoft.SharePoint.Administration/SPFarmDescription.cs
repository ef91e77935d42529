// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The host's part in a process that SharePoint does not host: the farm that <see cref="SPFarm.Local"/> gives when no
    /// code set one, read from SharePointFarm.xml beside the process (the application base folder). For example:
    /// <code>
    /// &lt;Farm BuildVersion="15.0.4569.1000"&gt;
    ///   &lt;WebApplication Url="http://127.0.0.1:8080/" Name="SharePoint - 8080"&gt;
    ///     &lt;Site Url="http://127.0.0.1:8080/sites/team" Title="Team" /&gt;
    ///   &lt;/WebApplication&gt;
    /// &lt;/Farm&gt;
    /// </code>
    /// The farm has this machine as its one server and one content web service; a web application (named
    /// "SharePoint - port" unless a Name is given) has its URL as its default-zone alternate URL; a site collection has a
    /// root web of the title.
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
            var service = new SPWebService();
            farm.Services.Add(service);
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
                    webApplication.Sites.Add((string)site.Attribute("Url")).RootWeb.Title = (string)site.Attribute("Title");
            }
            return farm;
        }
    }
}
