/*
 * Exposes four POST endpoints that connect the portal to a file upload service and a job service.
 * A multipart upload is split into file bytes and JSON parameters, wrapped in a SendFile with a
 * ContentAnalysis event, and sent with the session access token; on 401 the session is refreshed
 * and the send is retried once. SaveScanDefinition builds a JobDefinitionDTO, adds routes and flow
 * arguments from the source connection and its location queue, then creates or replaces the
 * definition. CreateScanJob loads a stored definition by the id that SaveScanDefinition writes
 * back, turns the request's schedule into a submission schedule and submits the job. The only
 * shared state is the two injected services.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.JobService.Interfaces;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.PlatformExtensions;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Scm.Portal.Controllers.ViewModels;
using Brabefen.Cloud.Scm.Portal.Helper;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.CloudHelper;
using Microsoft.OData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using ScheduleState = Brabefen.Cloud.Client.JobService.Models.ScheduleState;
using ScheduleType = Brabefen.Cloud.Client.JobService.Models.ScheduleType;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class SubmitFilesController : ApiController
    {
        /// <summary>
        /// Source of the user context, session manager, trace manager and connection manager that
        /// every endpoint looks up per request.
        /// </summary>
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Stores, reads and replaces job definitions and submits jobs built from them.
        /// </summary>
        private readonly IJobServiceClient _jobServiceClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubmitFilesController"/> class.
        /// </summary>
        public SubmitFilesController(ICoreServiceFactory factory, IJobServiceClient jobServiceClient)
        {
            _factory = factory;
            _jobServiceClient = jobServiceClient;
        }

        #region FileUpload API to upload files

        /// <summary>
        /// Expects exactly the parts described below, with part 0 as the file and part 1 as the
        /// JSON parameters. A non-multipart body gives 415, a missing user gives 401, and fewer
        /// than two parts gives 500. A missing profile key also gives 500, and an inaccessible
        /// profile gives 400. Otherwise the file is forwarded, and any exception is logged and
        /// returned as 500 with its message.
        /// </summary>
        [Route("api/v1.0/fileUpload")]
        [HttpPost]
        public async Task<HttpResponseMessage> FileUpload()
        {
            //Check if request is valid
            if (!Request.Content.IsMimeMultipartContent())
            {
                // This check runs before any body reads, so a wrong content type never touches the
                // stream.
                return ResponseHelper.PrepareResponse(Request, HttpStatusCode.UnsupportedMediaType);
            }

            var userContextProvider = _factory.GetUserContextProvider();
            // A null provider or an empty user name are both treated as unauthenticated.
            if (userContextProvider == null || string.IsNullOrEmpty(userContextProvider.UserName))
            {
                return ResponseHelper.PrepareResponse(Request, HttpStatusCode.Unauthorized, "Unauthorized request");
            }

            try
            {
                byte[] fileBytes = Request.Content.ReadAsByteArrayAsync().Result;

                // Only the first two parts are used, and any extra parts are ignored.
                var provider = Request.Content.ReadAsMultipartAsync().Result;
                //{
                //  ["fileUpload:file"] : {}, This is the file that needs scanning      
                //  ["file:Json"] : {} This is the json file that contains job specific information
                //}
                if (provider == null || provider.Contents == null || provider.Contents.Count < 2)
                {
                    return ResponseHelper.PrepareResponse(Request, HttpStatusCode.InternalServerError, "Request Content is missing.");
                }
                //There might be multiple files, we would scan one file at a time
                fileBytes = provider.Contents[0].ReadAsByteArrayAsync().Result;

                //Json File Stream
                var uploadedFileInfo = provider.Contents[1].ReadAsStringAsync().Result;

                // The parameter dictionary feeds both the SendFile object and the profile check.
                // PrepareSingleFileObject below indexes FileName, Profile, JobID and CAJobID
                // directly, so a missing key throws and reaches the outer catch.
                var parameterDic = FileUploadHelper.GetFileParameters(uploadedFileInfo);

                //Prepare Upload of One File from Single Big File (Which contains header info, file proper, event details)
                var single = PrepareSingleFileObject(fileBytes, parameterDic);

                var profileid = 0;
                if (parameterDic.ContainsKey("Profile"))
                {
                    profileid = parameterDic["Profile"].ConvertToInt32();
                }
                else
                {
                    return Request.CreateResponse(HttpStatusCode.InternalServerError, "ProfileID could not be found.");
                }

                // The profile id comes from the uploaded JSON, so access is checked against the
                // caller's context before anything is sent.
                if (!Generic.IsProfileAccessible(_factory, profileid))
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), "Invalid Profile"));
                }


                //Sending File..
                var _PolicyServiceBaseUri = SettingHelper.GetSettingValue("FileUploadServiceUri");

                // The session supplies the access token for the upload. If no session exists for
                // the id, one is created before the first send.
                var simpleSessionManager = _factory.GetSimpleSessionManager();

                var session  = simpleSessionManager.FindSessionById(userContextProvider.SessionId);
                if (session == null)
                {
                    session = await simpleSessionManager.EnsureSessionAsync(userContextProvider.SessionId).ConfigureAwait(false); 
                }

                var response = single.SendSingleFile(_PolicyServiceBaseUri, session.AccessToken, string.Empty);
                // A 200 from the upload service is passed straight back as this endpoint's status.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return ResponseHelper.PrepareResponse(Request, response.StatusCode);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {                    
                    // A 401 is taken to mean an expired token. The session is refreshed and the
                    // same SendFile is sent once more, and a second failure of any kind returns
                    // 500.
                    session = await simpleSessionManager.RefreshSessionAsync(userContextProvider.SessionId).ConfigureAwait(false);
                    Logger.Instance.Info("Access Token changed.");
                    response = single.SendSingleFile(_PolicyServiceBaseUri, session.AccessToken, string.Empty);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return ResponseHelper.PrepareResponse(Request, HttpStatusCode.OK);
                    }
                    else
                    {
                        // The failed response's status and body are logged, while the client
                        // receives the response's ToString text.
                        Logger.Instance.Error(new Exception(ReadContentFromHttpResponse(response)));
                        return ResponseHelper.PrepareResponse(Request, HttpStatusCode.InternalServerError, response.ToString());
                    }
                }
                else
                {
                    var errorMessage = ReadContentFromHttpResponse(response);
                    // The log names the profile, job and file so the failing upload can be traced.
                    // These keys were already read when the SendFile was built, so they exist
                    // here.
                    Logger.Instance.Error(new Exception($"Profile = {parameterDic["Profile"]}, Job Name = {parameterDic["JobID"]}, Filename = {parameterDic["FileName"]}, Error Message = {errorMessage}"));
                    return ResponseHelper.PrepareResponse(Request, HttpStatusCode.InternalServerError, errorMessage);
                }
            }
            catch (Exception ex)
            {
                // This catch also covers exceptions thrown inside the blocking .Result reads and
                // key lookups above.
                Logger.Instance.Error(ex);
                return ResponseHelper.PrepareResponse(Request, HttpStatusCode.InternalServerError, "Error: " + ex.Message);
            }
        }
        #endregion

        #region SaveScanDefinition API to upload a job definition
        /// <summary>
        /// Returns the request object with definitionId filled in, so callers can pass it on to
        /// CreateScanJob.
        /// </summary>
        [Route("api/v1.0/scanjobdefinitions")]
        [ResponseType(typeof(ConnectorJobDto))]
        [HttpPost]
        public async Task<HttpResponseMessage> SaveScanDefinition([FromBody] ConnectorJobDto scanJob)
        {
            // The profile is checked before anything is built. An inaccessible profile returns 400
            // with a user-error OData payload.
            if (!Generic.IsProfileAccessible(_factory, scanJob.job.profileId))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), "Invalid Profile"));
            }

            // The token is passed to the create and replace calls.
            var cts = new System.Threading.CancellationTokenSource(); //no cancellation support for the first version, but the pattern is here

            var tc = _factory.GetTraceManager().WebAppComponent;
            // The view model is serialized here, before definitionId is assigned below, so for a
            // new job the stored JSON has no definitionId.
            var viewModel = Newtonsoft.Json.JsonConvert.SerializeObject(scanJob);
            // A request without a definition id creates a new definition, and one with an id
            // updates that definition.
            bool isNew = !scanJob.job.definitionId.HasValue;
            // Only "schedule" requests are time-checked. For example, a start of 9:30 pm with
            // offset 0 resolves to 21:30 UTC on the start date, and if that moment is not after
            // now the request gets 400.
            if (string.Equals(scanJob.schedule.Schedule, "schedule", StringComparison.CurrentCultureIgnoreCase) && GetScheduleRunDateTime(scanJob.schedule) <= DateTime.UtcNow)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), "Scheduled time is in the past."));
            }
           
            // A new definition gets a fresh Guid, and an update keeps the caller's id so the job
            // service can find it.
            var jobDefId = isNew ? Guid.NewGuid() : scanJob.job.definitionId.Value;
            var jobDef = new JobDefinitionDTO
            {
                id = jobDefId,
                name = scanJob.job.name,
                flowname = "ScmContentScan",
                created = DateTime.UtcNow,
                modified = DateTime.UtcNow,
                submittedBy = _factory.GetUserContextProvider().UserName,
                viewModel = viewModel,
                status = "New"
            };
            // Writing the id back makes the 200 response carry it for new definitions.
            scanJob.job.definitionId = jobDefId;

            try
            {
                // With no source connection or an empty queue, the definition is returned without
                // routes or flow arguments.
                var def = await ApplyRoutesAsync(scanJob, jobDef).ConfigureAwait(false);

                if (isNew)
                {
                    await _jobServiceClient.CreateJobDefinitionAsync(def, cts.Token).ConfigureAwait(false);
                }
                else
                {
                    var existingDef = await _jobServiceClient.GetJobDefinitionAsync(def.id).ConfigureAwait(false);
                    // Replacement happens only while the stored definition is New or Scheduled,
                    // and it keeps that status and the original created time. A missing
                    // definition, or one in another state, is created again under the same id.
                    if (existingDef != null && (existingDef.status == "New" || existingDef.status == "Scheduled"))
                    {
                        def.status = existingDef.status;
                        def.created = existingDef.created;
                        await _jobServiceClient.ReplaceJobDefinitionAsync(def, cts.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        await _jobServiceClient.CreateJobDefinitionAsync(def, cts.Token).ConfigureAwait(false);
                    }
                }
                tc.TraceInfo("Job Definition named '{0}' has been {1}.", scanJob.job.name, isNew ? "created" : "updated");
            }
            catch (DailyLimitExceedException DExEx)
            {
                // Each known exception type maps to its own status: a daily limit gives 403, and a
                // tenant admin who is not a site admin gives 406.
                return Request.CreateResponse(HttpStatusCode.Forbidden, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), DExEx.Detail));
            }
            catch (TenantAdminIsNotSiteAdminException TExEx)
            {
                return Request.CreateResponse(HttpStatusCode.NotAcceptable, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), TExEx.Detail));
            }
            catch (SourceContentException SexEx)
            {
                // A FailedToGetContent error returns 406 and keeps its own error code. Any other
                // SourceContentException returns 500 with the user-error code.
                return SexEx.ErrorId == (int)SourceContentException.ErrorCode.FailedToGetContent ?
                    Request.CreateResponse(HttpStatusCode.NotAcceptable, WebErrorHandling.CreateODataError(((int)SourceContentException.ErrorCode.FailedToGetContent).ToString(), SexEx.ErrorMessage)) :
                    Request.CreateResponse(HttpStatusCode.InternalServerError, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), SexEx.ErrorMessage));

            }
            catch (AggregateException AggEx)
            {
                return HandleAggregateException(AggEx);
            }
            catch (Exception Ex)
            {
                // Any other failure is rethrown as an OData exception carrying 500 and the
                // original exception as inner.
                throw WebErrorHandling.AsODataException(Ex.Message, Ex, HttpStatusCode.InternalServerError);
            }
            return Request.CreateResponse(HttpStatusCode.OK, scanJob);
        }
        #endregion

        #region CreateScanJob API to upload scan job definition implicitly

        /// <summary>
        /// Expects scanJob.job.definitionId to hold the id of a saved definition. Reading .Value
        /// throws when it is null, and that exception is traced and rethrown by the catch below.
        /// </summary>
        [Route("api/v1.0/scanjobs")]
        [ResponseType(typeof(ConnectorJobDto))]
        [HttpPost]
        public async Task<HttpResponseMessage> CreateScanJob([FromBody] ConnectorJobDto scanJob)
        {
            var tc = _factory.GetTraceManager().WebAppComponent;
            try
            {
                // The job is submitted unless it is a "schedule" request whose run time is not in
                // the future. For example, "now" always submits, while a scheduled time already
                // passed only writes a trace and still returns 200.
                if (!scanJob.schedule.Schedule.Equals("schedule", StringComparison.CurrentCultureIgnoreCase) ||
                    GetScheduleRunDateTime(scanJob.schedule) > DateTime.UtcNow)
                {
                    var scheduleDefinition = ParseSchedule(scanJob);
                    var jDef = await _jobServiceClient.GetJobDefinitionAsync(scanJob.job.definitionId.Value).ConfigureAwait(false);
                    // ParseSchedule returns null for "now", so an empty schedule DTO is sent in
                    // that case.
                    var schedule = scheduleDefinition != null ? ParseJobSchedule(scheduleDefinition) : new JobSubmissionScheduleDTO();
                    var nwId = await SubmitConnectorJob(jDef, schedule).ConfigureAwait(false);
                    tc.TraceInfo($"Job with Id '{nwId}' has been submitted.");
                }
                else
                {
                    tc.TraceInfo("JobDefinition is newer than the next schedule, no need to do  anything... ");
                }

            }
            catch (Exception ex)
            {
                // Unlike the other endpoints, errors here are traced and rethrown rather than
                // turned into a response.
                tc.TraceError($"Error submitting job: {ex.Message}");
                throw;
            }
            return Request.CreateResponse(HttpStatusCode.OK, scanJob);
        }
        #endregion

        #region UncFileUpload API to save submitted unc file path info 

        [Route("api/v1.0/UncFileUpload")]
        [HttpPost]
        public async Task<HttpResponseMessage> UncFileUpload([FromBody] ConnectorJobDto scanJob)
        {

            try
            {
                var userContextProvider = _factory.GetUserContextProvider();

                var isIndexingLicensed = await new PolicyApiHelper().IsFeatureLicensed("UNC Path Scanning").ConfigureAwait(false);

                return ResponseHelper.PrepareResponse(Request, HttpStatusCode.OK);

            }
            catch (Exception ex)
            {
                // Only the message is logged, and the client gets a fixed 500 text.
                Logger.Instance.Error(ex.Message);
                return ResponseHelper.PrepareResponse(Request, HttpStatusCode.InternalServerError, "Failed to save Unc file path");
            }
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Applies Routes to JobDefinition
        /// </summary>
        /// <param name="scanJob">scanJob info</param>
        /// <param name="def">job definition to apply routes to</param>
        /// <returns></returns>
        private async Task<JobDefinitionDTO> ApplyRoutesAsync(ConnectorJobDto scanJob, JobDefinitionDTO def)
        {
            // With no source connection id or an empty queue, the definition is returned
            // unchanged, without routes or flow arguments.
            if (scanJob.locations.sourceConnectionId == null || scanJob.locations.queue.Length == 0)
            {
                return def;
            }

            // The null case was returned above, so the fallback to Guid.Empty does not apply here.
            var cnSrc = _factory.GetConnectionManager().FindConnectionById(scanJob.locations.sourceConnectionId ?? Guid.Empty);

            // && binds tighter than ||, so this throws in two cases: the id is non-empty but no
            // connection is found, or the connection is found but inactive.
            if (cnSrc == null && scanJob.locations.sourceConnectionId != Guid.Empty || cnSrc != null && cnSrc.Inactive)
            {
                throw new Exception("Source connection not found.");
            }

            // A null connection reaching this point means the id was Guid.Empty, which is accepted
            // with no routes.
            if (cnSrc == null)
                return def;

            //make flow config
            def.routes = new List<JobSubmissionRouteDTO>();
            // Two parallel lists are built for each queue item: DTO routes on the definition, and
            // Route objects that are serialized into the flow arguments.
            var routes = new List<Route>();
            foreach (var item in scanJob.locations.queue)
            {                 
                // A "root" item becomes a container folder with an empty Id and the item's name,
                // used for both the source and target config.
                if (item["source"].Id == "root")
                {
                    var name = item["source"].Name; 
                    var srcIloc = item["source"];
                    def.routes.Add(GetRoutes(cnSrc, srcIloc));
                    routes.Add(new Route() {
                        SourceConfig = new JobSource()
                        {
                            Location = new CloudFolder()
                            {
                                Id = string.Empty,
                                Name = name,
                                IsContainer = true
                            },
                            ConnectionId = cnSrc.Id
                        },
                        TargetConfig = new JobSource()
                        {
                            Location = new CloudFolder()
                            {
                                Id = string.Empty,
                                Name = name,
                                IsContainer = true
                            },
                            ConnectionId = cnSrc.Id
                        }
                    });
                }
                else
                {
                    // Any other item is converted to a typed location, and its UserId is set as
                    // AsUserId on both ends of the route.
                    string uid = item["source"].UserId;
                    var iloc = GetCloudResourceFromItem(item["source"]); 
                    def.routes.Add(GetRoutes(cnSrc, iloc));
                    routes.Add(new Route()
                    {
                        SourceConfig = new JobSource()
                        {
                            Location = iloc,
                            ConnectionId = cnSrc.Id,
                            AsUserId = uid
                        },
                        TargetConfig = new JobTarget()
                        {
                            Location = iloc,
                            ConnectionId = cnSrc.Id,
                            AsUserId = uid
                        }
                    });
                }
            }

            // The Route list is serialized with type names on every object and simple assembly
            // names, so a reader can rebuild the concrete JobSource, JobTarget and CloudFolder
            // types.
            var serializeRouteConfig = JsonConvert.SerializeObject(routes, Formatting.Indented, new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple });
            return SetFlowArgs(def, scanJob, serializeRouteConfig);
        }

        /// <summary>
        /// Prepare Routes
        /// </summary>
        /// <param name="cnSrc"></param>
        /// <param name="ilocSrc"></param>
        private JobSubmissionRouteDTO GetRoutes(ICloudConnection cnSrc, ILocation ilocSrc)
        {
            // The target endpoint mirrors the source field by field, using the same connection and
            // location.
            return new JobSubmissionRouteDTO()
            {
                source = new JobSubmissionEndPointDTO()
                {
                    connectionId = cnSrc.Id,
                    connectionName = cnSrc.Name,
                    connectionUri = cnSrc.GetRootUrl(),
                    resourceType = ilocSrc.ResourceType,
                    resourceUrl = ilocSrc.ResourceUrl,
                    name = ilocSrc.Name,
                    id = ilocSrc.Id
                },
                target = new JobSubmissionEndPointDTO()
                {
                    connectionId = cnSrc.Id,
                    connectionName = cnSrc.Name,
                    connectionUri = cnSrc.GetRootUrl(),
                    resourceType = ilocSrc.ResourceType,
                    resourceUrl = ilocSrc.ResourceUrl,
                    name = ilocSrc.Name,
                    id = ilocSrc.Id
                }
            };
        }

        /// <summary>
        /// Apply the route config to the JobDefinition
        /// </summary>
        private JobDefinitionDTO SetFlowArgs(JobDefinitionDTO def, ConnectorJobDto scanJob, string serializeRouteConfig)
        {
            // Five distinct literal keys are added, so Add cannot hit a duplicate.
            var flowArgs = new Dictionary<String, string>();
            flowArgs.Add("ProfileID", scanJob.job.profileId.ConvertToString());
            flowArgs.Add("JobID", scanJob.job.name);
            flowArgs.Add("Route", serializeRouteConfig);

            //required for scheduled Job
            flowArgs.Add("ConnectionID", scanJob.locations.sourceConnectionId.ConvertToString());
            flowArgs.Add("CAJobID", scanJob.job.jobId.ConvertToString());//store jobId for future reference

            // This replaces any flow arguments the definition already had.
            def.flowArgs = new ODataPropertyBag<String>(flowArgs);
            return def;
        }

        /// <summary>
        /// Prepare cloud resource from LocationDto.
        /// </summary>
        private ILocation GetCloudResourceFromItem(LocationDto item)
        {
            // Stays null for any cloud resource type not listed in the second switch, and
            // GetRoutes then dereferences it.
            ILocation identifier = null;
            var id = item.Id;
            // The identifier depends on the platform type: a MAPI location uses its name, a
            // SharePoint user or group uses its login, and every other type keeps item.Id.
            switch (item.ResourceType)
            {
                case PlatformResourceType.MAPILocation:
                    id = item.Name;
                    break;
                case PlatformResourceType.SharePointUser:
                case PlatformResourceType.SharePointGroup:
                    id = item.Login;
                    break;
            }
            // The platform type is mapped to a broader resource type, which picks the concrete
            // class below.
            var cloudResourceType = PlatformExtensions.GetResourceTypeFromPlatformResourceType(item.ResourceType);
            switch (cloudResourceType)
            {
                case CloudResourceType.SecurityPrincipal:
                case CloudResourceType.SystemAccount:
                    identifier = new CloudUser()
                    {
                        Id = id,
                        Name = item.Name,
                        IsContainer = item.IsContainer,
                        Platform = item.Platform,
                        ResourceType = item.ResourceType,
                        Login = item.Login
                    };
                    break;
                case CloudResourceType.Folder:
                    identifier = new CloudFolder()
                    {
                        Id = id,
                        Name = item.Name,
                        IsContainer = item.IsContainer,
                        Filename = item.Name,
                        Platform = item.Platform,
                        ResourceType = item.ResourceType,
                        Size = item.Size
                    };
                    break;
                case CloudResourceType.File:
                case CloudResourceType.StagingFile:
                    identifier = new CloudFile()
                    {
                        Id = id,
                        Name = item.Name,
                        IsContainer = item.IsContainer,
                        Filename = item.Name,
                        Platform = item.Platform,
                        ResourceType = item.ResourceType,
                        Size = item.Size
                    };
                    break;
            }
            return identifier;
        }

        #region File Upload Specific

        /// <summary>
        /// Prepares Single File Object to be sent by FileUploadService
        /// </summary>
        /// <param name="fileBytes">Contents of the file to be uploaded</param>
        /// <param name="parameterDic">Contains file upload info</param>
        /// <returns></returns>
        private SendFile PrepareSingleFileObject(byte[] fileBytes, Dictionary<string, string> parameterDic)
        {
            //Upload Single File to File Upload Service
            var single = new SendFile();
            // The FileName parameter also serves as FileID. The event parameters tie the upload to
            // its profile and job.
            single.PrepareSingleFileTransfer(fileBytes);
            single.AddParametertoSingleFile("FileName", parameterDic["FileName"]);
            single.AddParametertoSingleFile("FileID", parameterDic["FileName"]);
            single.AddEventtoSingleFile("ContentAnalysis");
            single.AddParametertoSingleFileEvent("Profile", parameterDic["Profile"]);
            single.AddParametertoSingleFileEvent("JobID", parameterDic["JobID"]);
            single.AddParametertoSingleFileEvent("CAJobID", parameterDic["CAJobID"]);
            return single;
        }

        /// <summary>
        /// Builds the error text from the status code and body, for example "Status Code:
        /// BadRequest, Content: ...".
        /// </summary>
        private string ReadContentFromHttpResponse(HttpResponseMessage response)
        {
            try
            {
                return $"Status Code: {response.StatusCode}, Content: {response.Content.ReadAsStringAsync().Result}";
            }
            catch
            {
                // If the body cannot be read, this fixed text keeps the error path from throwing a
                // second time.
                return "An error occured while uploading file from web api.";
            }
        }
        #endregion

        #region Job Submission

        /// <summary>
        /// Returns null for "now" and a Schedule for "schedule", both matched without regard to
        /// case. Any other value, including null, throws.
        /// </summary>
        private Schedule ParseSchedule(ConnectorJobDto connectorJob)
        {
            if (string.Equals(connectorJob.schedule.Schedule, "now", StringComparison.CurrentCultureIgnoreCase))
            {
                return null;
            }
            else if (string.Equals(connectorJob.schedule.Schedule, "schedule", StringComparison.CurrentCultureIgnoreCase))
            {
                var dto = connectorJob.schedule;
                var localBeginDate = GetScheduleRunDateTime(dto);

                // The day of week comes from DayOfWeek, where Sunday is 0. The day of month and
                // the day of week are both taken from the resolved UTC begin date.
                return new Schedule
                {
                    BeginDate = localBeginDate,
                    BeginDayOfWeek = (int)localBeginDate.DayOfWeek,
                    BeginDayOfMonth = localBeginDate.Day,
                    ScheduleType = dto.ScheduleType,
                    EachXHours = dto.EachXHours,
                    EachXMinutes = dto.EachXMinutes
                };
            }

            throw new Exception("Invald schedule value: " + (connectorJob.schedule.Schedule ?? "<null>"));
        }

        /// <summary>
        /// Accounts for timezone to create a run date/time
        /// </summary>
        /// <param name="sd">the job schedule</param>
        /// <returns></returns>
        private DateTime GetScheduleRunDateTime(JobScheduleDto sd)
        {
            // Converts a 12-hour time to 24-hour: 3 pm gives 15, 12 pm stays 12, and 12 am gives
            // 0. Other meridian values leave the hour unchanged.
            int hour = sd.StartTimeHour;
            if (string.Equals(sd.StartTimeMeridian, "pm", StringComparison.CurrentCultureIgnoreCase) && sd.StartTimeHour < 12)
            {
                hour = hour + 12;
            }

            if (string.Equals(sd.StartTimeMeridian, "am", StringComparison.CurrentCultureIgnoreCase) && sd.StartTimeHour == 12)
            {
                hour = 0;
            }

            // The date is built as UTC and then shifted by TimezoneOffset minutes. For example,
            // 21:30 with an offset of 300 gives 02:30 on the following day.
            DateTime dt = new DateTime(sd.StartDate.Year, sd.StartDate.Month, sd.StartDate.Day, hour, sd.StartTimeMin, 0, DateTimeKind.Utc);
            dt = dt.AddMinutes(sd.TimezoneOffset);
            return dt;
        }

        private HttpResponseMessage HandleAggregateException(AggregateException AggEx)
        {
            // Flattening unwraps nested AggregateExceptions, so every leaf message is counted.
            var AggExFlat = AggEx.Flatten();
            var eCount = 0;
            var sb = new StringBuilder();

            foreach (Exception ex in AggExFlat.InnerExceptions)
            {
                eCount++;
                // Messages are numbered into one string, for example "Error 1 msgA Error 2 msgB ".
                sb.AppendFormat("Error {0} {1} ", eCount, ex.Message);
            }
            return Request.CreateResponse(HttpStatusCode.InternalServerError, WebErrorHandling.CreateODataError(((int)WebErrorHandling.TelemetryErrorCode.UserError).ToString(), sb.ToString()));
        }

        private JobSubmissionScheduleDTO ParseJobSchedule(Schedule schedule)
        {
            // Both enums are converted through their integer values, so this relies on the
            // Schedule enums and the job-service enums sharing numbering.
            var SchType = (int) schedule.ScheduleType;
            var State = (int) schedule.State;

            return new JobSubmissionScheduleDTO()
            {
                beginDate = schedule.BeginDate,
                beginHour = schedule.BeginHour,
                beginDayOfMonth = schedule.BeginDayOfMonth,
                beginDayOfWeek = schedule.BeginDayOfWeek,
                beginMinute = schedule.BeginMinute,
                executionProperties = schedule.ExecutionProperties,
                id = schedule.Id,
                lastExecuted = schedule.LastExecuted,
                scheduleType = (ScheduleType)SchType,
                state = (ScheduleState)State
            };
        }

        private async Task<Guid> SubmitConnectorJob(IJobDefinitionDTO def, JobSubmissionScheduleDTO schedule)
        {
            // The definition id is sent as a string, and the name, flow, flow arguments and view
            // model are copied unchanged from the stored definition.
            var ctx = new JobSubmissionDTO
            {
                definitionId = def.id.ConvertToString(),
                name = def.name,
                flowName = def.flowname,
                flowArgs = def.flowArgs,
                viewModel = def.viewModel,
                schedule = schedule
            };
            // The returned Guid identifies the submitted job and is used only for tracing by the
            // caller.
            return await _jobServiceClient.SubmitJobAsync(ctx).ConfigureAwait(false);
        }
        #endregion
        #endregion

    }
}
