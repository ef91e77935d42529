using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Desktop.Tests
{
    // Sets up the in-memory farm of the SharePoint stand-in: one site with the given lists.
    static class Farm
    {
        public static Microsoft.SharePoint.SPWeb Site(string url)
        {
            SPFarm.Local = new SPFarm(new Version(14, 0, 0, 0));
            var service = new SPWebService();
            SPFarm.Local.Services.Add(service);
            var application = new SPWebApplication("SharePoint - 80");
            service.WebApplications.Add(application);
            return application.Sites.Add(url).RootWeb;
        }

        /// <summary>A further site in the farm Site made.</summary>
        public static Microsoft.SharePoint.SPWeb AnotherSite(string url)
        {
            return SPWebService.ContentService.WebApplications[0].Sites.Add(url).RootWeb;
        }

        public static Microsoft.SharePoint.SPList List(Microsoft.SharePoint.SPWeb web, string title, SPBaseType type, params string[] fields)
        {
            var list = new Microsoft.SharePoint.SPList(title) { BaseType = type };
            foreach (var field in fields)
                list.Fields.AddFieldAsXml("<Field Name='" + field + "' DisplayName='" + field + "' Type='Text' />");
            web.Lists.Add(list);
            return list;
        }
    }
}
