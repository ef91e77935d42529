// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.SoapServer
{
    /// <summary>The web part pages web service, called in process on one web.</summary>
    public class WebPartPagesWebService
    {
        private readonly SPWeb m_web;

        public WebPartPagesWebService(SPWeb web)
        {
            if (web == null) throw new ArgumentNullException("web");
            m_web = web;
        }

        /// <summary>Associates a no-code workflow's markup with its configuration file: the web records the pair.
        /// Returns the association's result XML.</summary>
        public string AssociateWorkflowMarkup(string configUrl, string configVersion)
        {
            if (string.IsNullOrEmpty(configUrl)) throw new ArgumentNullException("configUrl");
            lock (m_web.WorkflowMarkups) m_web.WorkflowMarkups[configUrl] = configVersion;
            return "<Result Success=\"true\" />";
        }
    }
}
