// Plays SharePoint's part for the self-service recovery code: the farm, the deployed solution, the requests that
// carry a signed-in user to an application page, and the page life cycle that ASP.NET and the .aspx markup would run.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SelfServiceHost
{
    public static class SharePointHost
    {
        public const string Admin = "corp\\admin";

        /// <summary>A farm of this major version (14: SharePoint 2010, 15: 2013) with its central administration service and one web
        /// application on 127.0.0.1 holding a team site whose administrator is <see cref="Admin"/>, and the management service's
        /// address in the farm's properties.</summary>
        public static SPSite NewFarm(int majorVersion, int managementPort)
        {
            SPFarm.Local = new SPFarm(new Version(majorVersion, 0, 0, 0));
            SPFarm.Local.Properties["ManagementServiceHost"] = "127.0.0.1";
            SPFarm.Local.Properties["ManagementServicePort"] = managementPort.ToString();
            var service = new SPWebService();
            SPFarm.Local.Services.Add(service);
            SPFarm.Local.Services.Add(new SPWebService { Name = "WSS_Administration" });
            var application = new SPWebApplication("SharePoint - 80");
            service.WebApplications.Add(application);
            SPFarm.Local.AlternateUrlCollections.Add(new SPAlternateUrlCollection(application.Name) { new SPAlternateUrl("http://127.0.0.1:8080", SPUrlZone.Default) });
            return application.Sites.Add("/sites/team", "Team", "", 1033, majorVersion, "STS#0", Admin, "Admin", "admin@example.com", null, null, null);
        }

        /// <summary>Adds the farm version's self-service recovery solution (the .wsp beside this host) and deploys it to the site's web
        /// application: its feature, which makes the users list when activated, is then installed in the farm.</summary>
        public static void DeploySolution(SPSite site)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, site.CompatibilityLevel >= 15 ? "BrabefenSSRSolution2013.wsp" : "BrabefenSSRSolution2010.wsp");
            SPFarm.Local.Solutions.Add(file).Deploy(DateTime.Now, true, new System.Collections.ObjectModel.Collection<SPWebApplication> { site.WebApplication }, true);
        }

        /// <summary>A site user holding the permission level on the site's root web.</summary>
        public static SPUser AddUser(SPSite site, string login, SPBasePermissions rights)
        {
            SPUser user = site.RootWeb.EnsureUser(login);
            if (rights != SPBasePermissions.EmptyMask)
            {
                var assignment = new SPRoleAssignment(user);
                assignment.RoleDefinitionBindings.Add(new SPRoleDefinition { Name = "Read", BasePermissions = rights });
                site.RootWeb.RoleAssignments.Add(assignment);
            }
            return user;
        }

        /// <summary>A request of the signed-in user (null: anonymous) for the page under _layouts of the site, made the current one
        /// together with its SharePoint context; the response goes to the output.</summary>
        public static HttpContext Request(SPSite site, string login, string page, string query, TextWriter output)
        {
            HostWebApplication();
            var context = new HttpContext(new SimpleWorkerRequest("_layouts/" + page, query ?? string.Empty, output));
            context.User = new GenericPrincipal(new GenericIdentity(login ?? string.Empty, login == null ? string.Empty : "NTLM"), new string[0]);
            HttpContext.Current = context;
            SPContext.GetContext(context, Guid.Empty, Guid.Empty, site.RootWeb);
            return context;
        }

        /// <summary>Makes this application domain an ASP.NET application rooted at its base folder (as IIS would), so that pages can be made in it.
        /// Mono's ASP.NET configuration then serves the process's own configuration file.</summary>
        public static void HostWebApplication()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            if (domain.GetData(".appPath") != null) return;
            domain.SetData(".appPath", domain.BaseDirectory);
            domain.SetData(".appVPath", "/");
            domain.SetData(".appId", "SelfServiceHost");
            domain.SetData(".hostingVirtualPath", "/");
            domain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
        }

        /// <summary>The page serving the current request (as ASP.NET's ProcessRequest attaches it), with the controls its markup
        /// declares (every control field of the page, made empty).</summary>
        public static T NewPage<T>() where T : Page, new()
        {
            HostWebApplication();
            var page = new T();
            HttpContext context = HttpContext.Current;
            foreach (FieldInfo field in typeof(Page).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(HttpContext)) field.SetValue(page, context);
                else if (field.FieldType == typeof(HttpRequest)) field.SetValue(page, context.Request);
                else if (field.FieldType == typeof(HttpResponse)) field.SetValue(page, context.Response);
            }
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                         .Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && f.GetValue(page) == null))
            {
                var control = (Control)Activator.CreateInstance(field.FieldType);
                control.ID = field.Name;
                field.SetValue(page, control);
                page.Controls.Add(control);
            }
            return page;
        }

        /// <summary>Calls a page's (or control's) handler or life-cycle method as ASP.NET does.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            try { return info.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Runs a page as ASP.NET would for a first request: rights check, PreInit, Load, then the handlers given, then Unload.</summary>
        public static void Run(Page page, params string[] handlers)
        {
            Call(page, "OnPreInit", EventArgs.Empty);
            Call(page, "Page_PreInit", page, EventArgs.Empty);
            Call(page, "Page_Load", page, EventArgs.Empty);
            foreach (string handler in handlers) Call(page, handler, page, EventArgs.Empty);
            if (page.GetType().GetMethod("Page_Unload", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null)
                Call(page, "Page_Unload", page, EventArgs.Empty);
        }
    }
}
