/*
 * Merges extra siteMapNode entries into the layouts.sitemap file of every IIS site behind a
 * SharePoint web service, using a one-time timer job. DeployUpdateTimerJobs registers the job
 * under the web service and persists the name of an additions file kept in the LAYOUTS folder.
 * When Execute runs, the additions are read from that file. Each existing target sitemap is then
 * copied to a timestamped backup, and each addition replaces any same-url child under its
 * parentUrl node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public class UpdateLayoutsSitemapTimerJob : SPJobDefinition
    {
        private const string FORMAT_JOB_NAME = "applylayoutssitemaptimerjob-{0}";
        private const string FORMAT_JOB_TITLE = "One-Time LAYOUTS SiteMap Update for {0}";
        private const string XML_ATTRIBUTE_PARENT = "parentUrl";
        private const string XML_ATTRIBUTE_URL = "url";
        /// <summary>
        /// Matches direct children by url; translate lowercases only A–Z inside XPath, and the
        /// value compared against is already lowercased, so only ASCII case is ignored.
        /// </summary>
        private const string XPATH_FOR_DELETE = "siteMapNode[translate(@url, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = '{0}']";
        /// <summary>
        /// Only top-level siteMapNode elements of the additions file count as additions; nested
        /// ones travel inside their parent.
        /// </summary>
        private const string XPATH_SELECT_ADD_NODES = "siteMap/siteMapNode";
        /// <summary>
        /// Uses the same case folding as the delete query but searches the whole document, so the
        /// first matching node at any depth becomes the parent.
        /// </summary>
        private const string XPATH_SELECT_PARENT = "//siteMapNode[translate(@url, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = '{0}']";
        
        private const string PATH_REL_LAYOUTS = @"TEMPLATE\LAYOUTS";
        private const string PATH_REL_SITEMAP = @"_app_bin\layouts.sitemap";

        /// <summary>
        /// Stored with the job definition, so the filename set at deployment is still there when
        /// the timer service later runs Execute.
        /// </summary>
        [Persisted]
        private string _siteMapFilename = null;

        /// <summary>
        /// SharePoint needs this parameterless constructor to rehydrate the persisted job.
        /// </summary>
        public UpdateLayoutsSitemapTimerJob()
        { }

        public UpdateLayoutsSitemapTimerJob(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service, server, lockType)
        { }
        
        /// <summary>
        /// Does nothing if the parent is not a web service, or if the additions file is missing or
        /// has no top-level nodes.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            //this (SPJobDefinition.Parent) is where the job was provisioned
            SPWebService targetService = this.Parent as SPWebService;

            if (targetService != null)
            {
                //get the additions to the current site map
                List<XmlElement> nodesToAdd = LoadSitemapAdditions(_siteMapFilename);

                if (nodesToAdd.Count > 0)
                {
                    //apply the additions, if any
                    ApplyAdditionsToService(targetService, nodesToAdd);
                }
            }
        }

        public static void DeployUpdateTimerJobs(SPWebService targetWebService, string siteMapFilename)
        {
            if (targetWebService != null &&
                !string.IsNullOrEmpty(siteMapFilename))
            {
                // The name is built from the service Id, giving one job name per web service; the
                // title carries the service's display name.
                string jobName =
                    string.Format(CultureInfo.InvariantCulture, FORMAT_JOB_NAME, targetWebService.Id.ToString());
                string jobTitle =
                    string.Format(CultureInfo.InvariantCulture, FORMAT_JOB_TITLE, targetWebService.Name);

                // With no server and lock type None, the job is not bound to one machine, so each
                // server running it updates its own local sitemap files.
                UpdateLayoutsSitemapTimerJob job = new UpdateLayoutsSitemapTimerJob(jobName, targetWebService, null, SPJobLockType.None);
                job._siteMapFilename = siteMapFilename;
                job.Title = jobTitle;
                // A one-time schedule at the current time makes the job run once, as soon as the
                // timer service picks it up.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update(true);
            }
        }

        private static void AddNewNodesToSiteMap(List<XmlElement> nodesToAdd, string targetSiteMapFile)
        {
            XmlDocument siteMapFile = new XmlDocument();
            siteMapFile.Load(targetSiteMapFile);

            foreach(XmlElement node in nodesToAdd)
            {
                // Nodes lacking either parentUrl or url are skipped; both attributes stay on the
                // imported copy.
                string parentNodeUrl = node.HasAttribute(XML_ATTRIBUTE_PARENT) ? node.Attributes[XML_ATTRIBUTE_PARENT].Value : null;
                string nodeUrl = node.HasAttribute(XML_ATTRIBUTE_URL) ? node.Attributes[XML_ATTRIBUTE_URL].Value : null;

                if (parentNodeUrl != null && nodeUrl != null)
                {
                    // select the parent node
                    string xpathForParent = string.Format(XPATH_SELECT_PARENT, parentNodeUrl.ToLowerInvariant());
                    // If no parent matches, this addition is silently left out.
                    XmlNode parentNode = siteMapFile.DocumentElement.SelectSingleNode(xpathForParent);

                    if (parentNode != null)
                    {
                        // kill the old node
                        string xpathForDelete = string.Format(XPATH_FOR_DELETE, nodeUrl.ToLowerInvariant());
                        // Removing old same-url children first makes repeated runs replace an
                        // entry instead of duplicating it.
                        XmlNodeList oldNodes = parentNode.SelectNodes(xpathForDelete);

                        foreach (XmlNode child in oldNodes)
                        {
                            parentNode.RemoveChild(child);
                        }

                        // add the new node
                        parentNode.AppendChild(siteMapFile.ImportNode(node, true));
                    }
                }
            }

            // The file is saved even when no addition applied.
            siteMapFile.Save(targetSiteMapFile);
        }

        private static void ApplyAdditionsToService(SPWebService targetService, List<XmlElement> nodesToAdd)
        {
            List<string> targetFilePaths = new List<string>();

            // Collects one path per zone of each web application, so a web application extended
            // into several zones yields several sitemap files.
            foreach (SPWebApplication webApplication in targetService.WebApplications)
            {
                foreach(KeyValuePair<SPUrlZone, SPIisSettings> iisSettings in webApplication.IisSettings)
                {
                    targetFilePaths.Add(Path.Combine(iisSettings.Value.Path.FullName, PATH_REL_SITEMAP));
                }
            }

            foreach (string targetFilePath in targetFilePaths)
            {
                // Paths that don't exist are skipped, and each existing file is backed up before
                // it is changed.
                if (File.Exists(targetFilePath))
                {
                    BackupSitemapFile(targetFilePath);
                    AddNewNodesToSiteMap(nodesToAdd, targetFilePath);
                }
            }
        }

        private static void BackupSitemapFile(string targetSiteMapFile)
        {
            string filePath = Path.GetDirectoryName(targetSiteMapFile);
            
            string fileName = Path.GetFileNameWithoutExtension(targetSiteMapFile);

            // .sitemap
            string fileExt = Path.GetExtension(targetSiteMapFile);

            DateTime now = DateTime.Now;
            // The parts are not zero-padded: at hour 9, minute 7, layouts.sitemap becomes
            // layouts.<year>_<month>_<day>_9_7.sitemap in the same folder.
            string backupFileName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}_{2}_{3}_{4}_{5}{6}",
                fileName,
                now.Year.ToString(DateTimeFormatInfo.InvariantInfo),
                now.Month.ToString(DateTimeFormatInfo.InvariantInfo),
                now.Day.ToString(DateTimeFormatInfo.InvariantInfo),
                now.Hour.ToString(DateTimeFormatInfo.InvariantInfo),
                now.Minute.ToString(DateTimeFormatInfo.InvariantInfo),
                fileExt);

            string backupFilePath = Path.Combine(filePath, backupFileName);

            // Overwrite is on, so a second backup within the same minute replaces the first.
            File.Copy(targetSiteMapFile, backupFilePath, true);
        }

        private static List<XmlElement> LoadSitemapAdditions(string siteMapFilename)
        {
            List<XmlElement> nodesToAdd = new List<XmlElement>();
            // Resolves the filename against the SharePoint setup LAYOUTS folder; if the file is
            // missing, the result is an empty list.
            string layoutsPath = Path.Combine(SPUtility.GetGenericSetupPath(PATH_REL_LAYOUTS), siteMapFilename);

            if (File.Exists(layoutsPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(layoutsPath);
                
                foreach (XmlNode element in doc.SelectNodes(XPATH_SELECT_ADD_NODES))
                {
                    nodesToAdd.Add(element as XmlElement);
                }
            }

            return nodesToAdd;
        }
    }
}
