/*
 * Static helpers that probe a site through a WebServiceManager and the RPC requester. Each public
 * method first clears both out parameters and sets returnedValues to the raw response once it has
 * one. On failure it catches the exception, puts its text in sErrors and returns false or null
 * instead of throwing, so callers have to check sErrors and not rely on the return value alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WebServiceRequestManager;
using System.Xml;
using System.Web.Services.Protocols;

namespace Web_Tester.Utilities
{
    public class Detector
    {
        /// <summary>
        /// True only when the open service response has a vti_extenderversion value starting with
        /// 12. The value is read from after the first | that follows the name up to the next
        /// newline, so a line ending in X|12.0.1 and a newline gives 12.0.1 and true. A missing
        /// name, bar or newline gives false with no error.
        /// </summary>
        public static bool GetIs2007 (WebServiceManager services, out string returnedValues, out string sErrors)
        {
            returnedValues = null;
            sErrors = null;
            try {
                string request = "method=open+service";
                string response = RPCRequester.SendRequest (services.Url, request, services.Credentials);
                returnedValues = response;
                string prop = "vti_extenderversion";
                int idx = response.IndexOf (prop);
                if (idx >= 0) {
                    int barIndex = response.IndexOf ("|", idx + prop.Length);
                    if (barIndex >= 0) {
                        int lineEndIndex = response.IndexOf ("\n", barIndex);
                        if (lineEndIndex >= 0) {
                            string ver = response.Substring (barIndex + 1, lineEndIndex - barIndex - 1);
                            return ver.StartsWith ("12.");
                        }
                    }
                }
                return false;
            } catch (Exception err) {
                // Unlike the other methods, this keeps only the exception message and not any SOAP
                // fault detail.
                sErrors = err.Message;
                return false;
            }
        }

        public static bool GetIsPortal (WebServiceManager services, out string returnedValues, out string sErrors)
        {
            returnedValues = null;
            sErrors = null;
            try {
                SiteDataService._sWebMetadata webMetaData;
                SiteDataService._sWebWithTime[] webs;
                SiteDataService._sListWithTime[] lists;
                SiteDataService._sFPUrl[] fpUrls;
                string permissions;
                string[] roleAssignments;
                string[] roleDefinitions;
                services.SiteData.GetWeb (out webMetaData, out webs, out lists, out fpUrls,
                    out permissions, out roleAssignments, out roleDefinitions);
                // On success returnedValues holds only the web's ID.
                returnedValues = webMetaData.WebID.ToString ();
                // Any exception from GetSubAreas means the site is not a portal and is not
                // reported as an error; only a GetWeb failure fills sErrors.
                try {
                    // this method is only available to portal sites
                    services.Area.GetSubAreas (new Guid (webMetaData.WebID));
                    return true;
                } catch {
                    return false;
                }
            } catch (Exception err) {
                sErrors = ErrorText (err);
                return false;
            }
        }

        public static Hashtable GetRPCProperties (WebServiceManager services, out string returnedValues, out string sErrors)
        {
            returnedValues = null;
            sErrors = null;
            try {
                string request = "method=open+service";
                string response = RPCRequester.SendRequest (services.Url, request, services.Credentials);
                returnedValues = response;
                string error = RPCRequester.GetErrorMessage (response);
                if (error != null) { throw new Exception (error); }


                Hashtable returnValues = new Hashtable ();
                string[] pairs = response.Split ('\r', '\n');
                for (int i = 0; i < pairs.Length; i++) {
                    string pair = pairs[i];
                    // A line starting with <li>vti_ names a property and the next line holds its
                    // value. The name drops those eight characters, the value drops the first
                    // seven of its line, and the value line is then skipped. The last line is
                    // never taken as a name, because no value line follows it.
                    if ((pair.StartsWith ("<li>vti_")) & (i < pairs.Length - 1)) {
                        string name = pair.Substring (8);
                        string valueLine = pairs[i + 1];
                        string value = valueLine.Substring (7);
                        // Hashtable.Add throws on a repeated name, which ends the call with null
                        // and the error text.
                        returnValues.Add (name, value);
                        i++;
                    }
                }
                return returnValues;
            } catch (Exception err) {
                sErrors = ErrorText (err);
                return null;
            }
        }

        public static string[] GetListsInSite (WebServiceManager services, out string returnedValues, out string sErrors)
        {
            sErrors = null;
            returnedValues = null;
            try {
                XmlNode lists = services.Lists.GetListCollection ();
                returnedValues = lists.OuterXml;
                List<string> values = new List<string> ();
                // Only children that carry a Title attribute contribute, in document order; on any
                // failure the method returns null rather than an empty array.
                foreach (XmlNode node in lists.ChildNodes) {
                    if (node.Attributes["Title"] != null) {
                        values.Add (node.Attributes["Title"].Value);
                    }
                }
                return values.ToArray ();
            } catch (Exception err) {
                sErrors = ErrorText (err);
                return null;
            }
        }

        /// <summary>
        /// The detail XML of a SOAP fault that carries one, and the message of any other error.
        /// </summary>
        private static string ErrorText (Exception err)
        {
            SoapException se = err as SoapException;
            return se != null && se.Detail != null ? se.Detail.OuterXml : err.Message;
        }
    }
}
