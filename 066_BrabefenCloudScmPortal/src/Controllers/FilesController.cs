/*
 * Serves a single file-analysis record through the OData route Files({key}). The record is read
 * for the key within the current tenant and mapped field by field into a FileDto. Errors are
 * logged to both the shared Logger and the trace provider, then rethrown as an OData 500 error.
 */
using System;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Portal.Models;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class FilesController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public FilesController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [HttpGet]
        [ODataRoute("Files({key})")]
        public IHttpActionResult GetFileDetails([FromODataUri] int key)
        {
            try
            {
                var fileData = new FileAnalysisJobData();
                var fileInfo = fileData.GetFileDetails(key, _factory.GetUserContextProvider().CurrentTenant);
                var fileDto = new FileDto();
                // When no record matches the key, an empty FileDto is still returned with 200 OK
                // rather than a not-found status.
                if(fileInfo!=null)
                    fileDto =ConvertFileInfoToDto(fileInfo);
                return Ok(fileDto);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                // The exception's own message becomes the OData error message returned to the
                // client.
                throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
        }

        private FileDto ConvertFileInfoToDto(FileInfo fileInfo)
        {
           // Copies each field one to one, except Score, where a negative value becomes null. So
           // -1 maps to null, 0 and 0.75 pass through, and a null score stays null.
           return new FileDto()
            {
                FileId = fileInfo.FileId,
                JobId = fileInfo.JobId,
                FileStream = fileInfo.FileStream,
                FileType = fileInfo.FileType,
                FileName = fileInfo.FileName,
                TenantFileId = fileInfo.TenantFileId,
                Score = fileInfo.Score<0?null:fileInfo.Score,
                Message = fileInfo.Message,
                UserName = fileInfo.UserName,
                AnalysisStatus = fileInfo.AnalysisStatus,
                StartDate = fileInfo.StartDate,
                EndDate = fileInfo.EndDate,
                CreatedDate = fileInfo.CreatedDate,
                ParentFileId = fileInfo.ParentFileId,
                ConnectionId = fileInfo.ConnectionId,
                ControllingJobId = fileInfo.ControllingJobId,
                HashValue = fileInfo.HashValue,
                ImpersonateUserId = fileInfo.ImpersonateUserId,
                ProfileId = fileInfo.ProfileId
            };
        }
    }
}
