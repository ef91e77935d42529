/*
 * Controls Web API request buffering for the web host. Requests routed to the fileupload
 * controller, in any letter case, are read unbuffered so upload bodies stream. Every other
 * request, or a host context that is not an HttpContextBase, stays buffered. Output buffering
 * keeps the base behaviour.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http.WebHost;

namespace Brabefen.Cloud.Scm.Portal.Helper
{
     
    public class NoBufferPolicySelector: WebHostBufferPolicySelector
   {
       public override bool UseBufferedInputStream(object hostContext)
       {
          //Disable Buffer only in case of upload controller
           HttpContextBase context = hostContext as HttpContextBase;
           if (context != null)
               if (string.Equals(context.Request.RequestContext.RouteData.Values["controller"].ToString(), "fileupload", StringComparison.OrdinalIgnoreCase))
                   return false;
          
           return true;
       }

       public override bool UseBufferedOutputStream(HttpResponseMessage response) 
       {
           return base.UseBufferedOutputStream(response);
       }
   }
}
