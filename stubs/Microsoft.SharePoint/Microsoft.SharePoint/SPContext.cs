// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>The site, web and list of the current request, kept in the request's items by the host that serves it.</summary>
    public class SPContext
    {
        private const string ItemsKey = "HttpHandlerSPContext";

        private SPContext(SPWeb web, SPList list)
        {
            Web = web;
            List = list;
        }

        /// <summary>The current request's context; null outside a request or before the host set one.</summary>
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Items[ItemsKey] as SPContext; }
        }

        /// <summary>The context of a request on this web (and list, when listId is not empty), kept in the request's items.</summary>
        public static SPContext GetContext(HttpContext context, Guid itemId, Guid listId, SPWeb web)
        {
            var spContext = new SPContext(web, listId == Guid.Empty ? null : web.Lists[listId]);
            if (context != null) context.Items[ItemsKey] = spContext;
            return spContext;
        }

        public SPWeb Web { get; private set; }
        public SPSite Site { get { return Web.Site; } }
        public SPList List { get; private set; }
        public Guid ListId { get { return List == null ? Guid.Empty : List.ID; } }
    }
}
