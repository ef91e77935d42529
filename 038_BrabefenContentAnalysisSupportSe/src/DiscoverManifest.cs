/*
 * Submits every cloud file listed in a manifest for analysis. ExecuteJob reads the job's custom
 * fields and parses the UserContext JSON in them. It obtains a core service factory for that user
 * and loads the manifest XML from the tenant's storage. Each Entity element, in the Interfaces
 * data-contract namespace, whose xsi:type contains p1:CloudFile becomes a file queue entry under a
 * shared job entry, and a journal line is written for it. An empty manifest location ends the job
 * as failed before any storage access.
 */
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.SupportService.Jobs.Unity;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    public class DiscoverManifest : JobBase
    {
        private Guid _caJobId;
        private string _userContext;
        private int _profileId;
        private string _tenantJobId;
        private string _manifestFileLocation;
        private string _correlationId;
        private XDocument _manifestDocument;
        private UserContext _userDetail;
        private string _replyQueue;
        private string _connectionId;
        private string _impersonateUserId;

        /// <summary>
        /// Both are created in ExecuteJob and reused for every submitted file.
        /// </summary>
        private ICoreServiceFactory _factory;
        private FileAnalysisService _fileService;

        public override void ExecuteJob()
        {
            this.RetrieveCustomFields();
            this._factory = CoreFactory.Instance.GetCoreFactory(this._userDetail);
            this._fileService = new FileAnalysisService();

            // Checked after the factory is built, so a malformed UserContext fails the job before
            // this check is reached.
            if (string.IsNullOrWhiteSpace(this._manifestFileLocation))
            {
                // FailedJobException reports the failure, and the return stops the job without an
                // exception.
                JobManager.FailedJobException("Not able to execute job, because invalid file location", this);
                return;
            }

            this._manifestDocument = this.RetrieveManifestFile();

            if (this._manifestDocument == null)
            {
                JobManager.FailedJobException(string.Format("Not able to execute job, because file {0} does not exist on storage location.", this._manifestFileLocation), this);
                return;
            }

            var storageProvider = this._factory.GetFileStorageProvider(this._userDetail.CurrentTenant);
            var logger = this._factory.GetTraceEventProvider("WebAppComponent");

            var fileNodesCollection = this.GetXElementCollection();

            // Any() on an empty result simply skips the loop, so a manifest with no entities
            // submits nothing.
            if (fileNodesCollection.Any())
                foreach (var fileNode in fileNodesCollection)
                    if (fileNode.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance")) != null && fileNode.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance")).Value.IndexOf("p1:CloudFile", StringComparison.OrdinalIgnoreCase) >= 0)
                        this.SubmitAnalysisJob(fileNode, storageProvider, logger);
        }

        private void RetrieveCustomFields()
        {
            // RetriveCustomFields takes the required fields, and the optional ones are read
            // afterwards from the full field dictionary.
            var importSource = CustomFieldsHelper.RetriveCustomFields(
                this.CustomFieldsValue,
                CustomFields.CAJobId.ConvertToString(),
                CustomFields.ProfileId.ConvertToString(),
                CustomFields.JobID.ConvertToString(),
                CustomFields.FileLocation.ToString(),
                CustomFields.CorrelationID.ToString(),
                CustomFields.ReplyQueue.ToString(),
                CustomFields.UserContext.ConvertToString());

            this._caJobId = importSource[CustomFields.CAJobId.ConvertToString()].ConvertToGuid();
            this._userContext = importSource[CustomFields.UserContext.ConvertToString()].ConvertToString();
            // Gives CurrentTenant and UserName for storage access and queue entries, while the raw
            // JSON string is still passed on as UserContext.
            this._userDetail = JsonConvert.DeserializeObject<UserContext>(this._userContext);
            this._profileId = importSource[CustomFields.ProfileId.ConvertToString()].ConvertToInt32();
            this._tenantJobId = importSource[CustomFields.JobID.ConvertToString()].ConvertToString();
            this._manifestFileLocation = importSource[CustomFields.FileLocation.ConvertToString()].ConvertToString();
            this._correlationId = importSource[CustomFields.CorrelationID.ConvertToString()].ConvertToString();
            this._replyQueue = importSource[CustomFields.ReplyQueue.ConvertToString()].ConvertToString();
            var optionalFields = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);
            // Missing optional fields become null. ConnectionId is later converted with
            // ConvertToGuid even when it is null.
            this._impersonateUserId = optionalFields.ContainsKey(CustomFields.ImpersonateUserId.ConvertToString()) ? optionalFields[CustomFields.ImpersonateUserId.ConvertToString()] : null;
            this._connectionId = optionalFields.ContainsKey(CustomFields.ConnectionId.ConvertToString()) ? optionalFields[CustomFields.ConnectionId.ConvertToString()] : null;
        }

        private XDocument RetrieveManifestFile()
        {
            var cloudHelper = new CloudCoreHelper();

            // The stream is disposed after XDocument.Load has read it in full.
            using (var manifestFileStream = cloudHelper.GetStreamFromStorageLocation(this._userDetail.CurrentTenant, this._manifestFileLocation))
                return XDocument.Load(manifestFileStream);
        }

        private IEnumerable<XElement> GetXElementCollection()
        {
            var nsmgr = new XmlNamespaceManager(new NameTable());
            var nameSpaces = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("d2p1", "http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Interfaces")
            };

            foreach (var nameSpace in nameSpaces)
                nsmgr.AddNamespace(nameSpace.Key, nameSpace.Value);

            // "//" selects matching elements at any depth, in document order.
            return this._manifestDocument.XPathSelectElements("//d2p1:Entity", nsmgr);
        }

        private void SubmitAnalysisJob(XElement fileNode, IFileStorageProvider storageProvider, ITraceEventProvider logger)
        {
            // Element returns null when a child is missing, so reading .Value then throws. That
            // exception leaves ExecuteJob and leaves any later entities unsubmitted.
            var fileName = fileNode.Element(XName.Get("Name", "http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Models")).Value;
            var tenantFileId = fileNode.Element(XName.Get("Id", "http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Models")).Value;
            var fileLocation = fileNode.Element(XName.Get("WorkingStoragePath", "http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Models")).Value;

            // Holds the job-level values shared by all files of this manifest. A fresh object is
            // built for each file.
            var jobQueueInfo = new JobQueueInfo
            {
                Tenant = this._userDetail.CurrentTenant,
                JobType = AnalysisJobType.MultipleFiles,
                TenantJobId = this._tenantJobId,
                CorrelationId = this._correlationId,
                ReplyQueue = this._replyQueue,
                UserContext = this._userContext,
                CoreJobId = CoreJobId.ConvertToGuid(),
                LeaseExpiryDate = LeaseExpiryDate
            };

            var fileQueueInfo = new FileQueueInfo
            {
                CaJobId = this._caJobId,
                FileName = fileName,
                ProfileId = this._profileId,
                TenantFileId = tenantFileId,
                Username = this._userDetail.UserName,
                FileLocation = fileLocation,
                Tenant = this._userDetail.CurrentTenant,
                ConnectionId = this._connectionId.ConvertToGuid(),
                ImpersonateUserId = this._impersonateUserId
            };

            this._fileService.SubmitFileForAnalysis(jobQueueInfo, fileQueueInfo, storageProvider, logger);

            var cloudHelper = new CloudCoreHelper();
            // Journals under CoreJobId, so every file of the manifest appears as a separate entry
            // on the same job.
            cloudHelper.WriteJournalEntry(this._userContext, CoreJobId.ConvertToGuid(), "Analysis", "Analysis", string.Format("File '{0}' is submitted for analysis.", fileName), "Info");
        }
    }
}
