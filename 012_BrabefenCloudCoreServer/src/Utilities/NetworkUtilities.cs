/*
 * Builds the host's fully qualified name from the machine's IP domain name and DNS host name,
 * adding the domain only when it is absent.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class NetworkUtilities
    {
        /// <summary>
        /// Resolve the fqdn with the assumption that domain membership is the DNS domain.
        /// This is how AD works by default if missing a fqdn this method is called.
        /// </summary>
        public static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();

            // This is a substring test, so host "web1" with domain "corp.local" becomes
            // "web1.corp.local", while "web1.corp.local" is returned as is.
            if (!hostName.Contains(domainName))
            {
                hostName = hostName + "." + domainName;
            }
            return hostName;
        }
    }
}
