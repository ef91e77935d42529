/*
 * Exposes OData endpoints for a tenant's tags: listing them, reading one with its search terms,
 * creating, updating, deleting, and listing the tags attached to a file. Each action creates its
 * own TagData for storage access, takes the current tenant from the factory's user context, and
 * converts between TagInfo entities and TagDto objects through TagMapper. Write actions run the
 * private checks first (operator and name rules, duplicate name within the tenant, at least one
 * search term), then persist, then record an audit entry through IAuditService. Failures are
 * logged to two sinks. An HttpResponseException is rethrown as is, and any other exception is
 * passed to ResponseHelper.ThrowError with a generic message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using ResultsService.Helper;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Common.Mapper;
using Brabefen.ContentAnalysis.Data;
using Newtonsoft.Json;

namespace ResultsService.Controllers
{
    public class TagsController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Every catch block writes the exception both to this trace provider and to
        /// Logger.Instance, so each failure appears in two logs.
        /// </summary>
        private readonly ITraceEventProvider _logger;
        private readonly IAuditService _auditService;

        public TagsController(ICoreServiceFactory factory, IAuditService auditService)
        {
            _factory = factory;
            // The trace provider comes from the injected factory under the component name
            // "WebAppComponent", so the factory must be usable at construction time.
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
            _auditService = auditService;
        }

        /// <summary>
        /// All tags of the tenant are loaded and mapped in memory. EnableQuery then applies the
        /// client's $filter, $orderby and similar options to that in-memory IQueryable, not to the
        /// store.
        /// </summary>
        [EnableQuery]
        [HttpGet]
        [ODataRoute("Tags")]
        public IQueryable<TagDto> Get()
        {
            List<TagDto> tagDtoCollection = new List<TagDto>();
            try
            {

                var userContext = _factory.GetUserContextProvider();
                List<Brabefen.ContentAnalysis.Common.Entities.TagInfo> tagInfoCollection = new TagData().GetTenantTags(userContext.CurrentTenant);
                foreach (var tag in tagInfoCollection)
                {
                    tagDtoCollection.Add(TagMapper.ConvertToDto(tag));
                }

            }
            catch (Exception ex)
            {
                // This action has no separate HttpResponseException branch, so any exception from
                // the tenant lookup or the mapping reaches this generic handler.
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Unable to retrieve Tags", ex);
            }
            return tagDtoCollection.AsQueryable();

        }

        /// <summary>
        /// The result is a SingleResult over a list holding at most one DTO. MaxExpansionDepth 2
        /// limits how deep a client's $expand may nest.
        /// </summary>
        [EnableQuery(MaxExpansionDepth = 2)]
        [ResponseType(typeof(TagDto))]
        [HttpGet]
        [ODataRoute("Tags({key})?$expand=SearchTerms")]
        public SingleResult<TagDto> Get([FromODataUri] int key)
        {
            List<TagDto> tagDtoCollection = new List<TagDto>();
            try
            {
                // The tenant check on the key runs before the detail load, so a tag from another
                // tenant is handled by TagHelper before its data is read.
                TagHelper.CheckTag(key, _factory);
                Brabefen.ContentAnalysis.Common.Entities.TagInfo tagInfo = new TagData().GetTagDetail(key);
                if (tagInfo == null)
                {
                    // A missing tag is reported with status 403 (Forbidden), not 404.
                    ResponseHelper.ThrowError("Tag not found.", HttpStatusCode.Forbidden);
                }
                // This runs on the entity's search terms before conversion, so the DTO is built
                // from the terms as they stand after this call.
                Brabefen.ContentAnalysis.Utility.ProfileHelper.ApplyTenantSearchTermsSuffix(tagInfo.SearchTerms);
                tagDtoCollection.Add(TagMapper.ConvertToDto(tagInfo));
            }
            catch (HttpResponseException ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Unable to retrieve Tag", ex);
            }
            return SingleResult.Create(tagDtoCollection.AsQueryable());
        }

        [HttpPost]
        public IHttpActionResult Post([FromBody] TagDto tagDto)
        {
            int tagId = 0;
            try
            {
                // The checks run in this order: field rules, then tenant-wide name uniqueness,
                // then search terms. A body whose TagName is null throws NullReferenceException in
                // the first check and ends in the generic "Error while saving Tags" branch.
                ThrowIfRequestContentInvalid(tagDto);
                // Id 0 is passed as the id to exclude, so any existing tenant tag with the same
                // name counts as a duplicate, except one whose TagId is 0.
                ThrowIfDuplicateTag(tagDto.TagName, 0);
                ThrowIfNoSearchTerms(tagDto.SearchTerms);
                TagData tagData = new TagData();
                var userContext = _factory.GetUserContextProvider();
                // The tenant is taken from the user context and overwrites any tenant sent in the
                // body. It is set before conversion, so the stored entity carries it.
                tagDto.Tenant = userContext.CurrentTenant;
                tagId = tagData.AddTenantTag(TagMapper.ConvertToInfo(tagDto));
                // The audit record is converted again from tagDto rather than reusing the object
                // passed to AddTenantTag.
                WriteAuditEntry(TagMapper.ConvertToInfo(tagDto), "Tag", "Created", Brabefen.ContentAnalysis.Utility.WellKnownAuditId.TagCreated);
            }
            catch (HttpResponseException ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Error while saving Tags", ex);
            }
            return Ok(tagId);
        }

        [HttpPut]
        public IHttpActionResult Put([FromODataUri] int key, [FromBody] TagDto tagDto)
        {
            try
            {
                // The route key overwrites any TagId in the body, so the key also identifies the
                // row for the duplicate check and the save.
                tagDto.TagId = key;
                ThrowIfRequestContentInvalid(tagDto);
                TagHelper.CheckTag(key, _factory);
                // Excluding the tag's own id lets an update keep its current name. Example: tag 7
                // renamed from "Finance" to "Finance" passes, while tag 8 taking that name is
                // rejected.
                ThrowIfDuplicateTag(tagDto.TagName, key);
                ThrowIfNoSearchTerms(tagDto.SearchTerms);
                TagData tagData = new TagData();
                bool isSucceed = tagData.SaveTenantTag(TagMapper.ConvertToInfo(tagDto));
                if (!isSucceed)
                {
                    ResponseHelper.ThrowError("Error while updating tag.", HttpStatusCode.InternalServerError);
                }
                WriteAuditEntry(TagMapper.ConvertToInfo(tagDto), "Tag", "Modified", Brabefen.ContentAnalysis.Utility.WellKnownAuditId.TagModified);
            }
            catch (HttpResponseException ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Error while saving Tags", ex);
            }
            return Ok(tagDto);
        }

        [HttpDelete]
        public IHttpActionResult Delete([FromODataUri] int key)
        {
            try
            {
                TagData tagData = new TagData();
                // The profile-link check runs before the tenant check, so a tag used by an
                // analysis profile is refused with 417 (ExpectationFailed) before
                // TagHelper.CheckTag is called.
                if (tagData.IsProfileTag(key))
                {
                    ResponseHelper.ThrowError("Tag is already associated with analysis profile.", HttpStatusCode.ExpectationFailed);
                }
                else
                {
                    // CheckTag's returned entity is kept so the audit entry records the tag as it
                    // was before DeleteTag removes it.
                    Brabefen.ContentAnalysis.Common.Entities.TagInfo tagInfo = TagHelper.CheckTag(key, _factory);
                    tagData.DeleteTag(key);
                    WriteAuditEntry(tagInfo, "Tag", "Deleted", Brabefen.ContentAnalysis.Utility.WellKnownAuditId.TagDeleted);
                }
            }
            catch (HttpResponseException ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Error while deleting Tag.",ex);
            }
            return Ok();
        }

        [HttpGet]
        [ODataRoute("Tags/CAService.FileTags(id={fileId})")]
        public IHttpActionResult FileTags(int fileId)
        {
            List<TagDto> tagDtoCollection = new List<TagDto>();
            try
            {
                // File tenancy is validated before any tags are read, so tags of a file outside
                // the caller's tenant are never loaded.
                ValidationHelper.ThrowIfInvalidFileTenancy(fileId, _factory.GetUserContextProvider());
                var tagInfoCollection = new TagData().GetFileTags(fileId);
                foreach (var tag in tagInfoCollection)
                {
                    tagDtoCollection.Add(TagMapper.ConvertToDto(tag));
                }
            }
            catch (HttpResponseException ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                ResponseHelper.ThrowError("Unable to retrieve File tags", ex);
            }

            return Ok(tagDtoCollection);
        }

        private void ThrowIfRequestContentInvalid(TagDto tagDto)
        {
            // Operator must match a defined TagOperator value. Each rule in this method reports
            // 406 (NotAcceptable).
            if (!Enum.IsDefined(typeof(TagOperator), tagDto.Operator))
            {
                ResponseHelper.ThrowError(string.Format("Request Content {0} is invalid.", "TagOperator"), HttpStatusCode.NotAcceptable);
            }
            // More than one search term needs a real operator. Example: two terms with None is
            // rejected, while one term with None passes, and so does a null term list.
            if (tagDto.SearchTerms != null && tagDto.SearchTerms.Count > 1 && (TagOperator)tagDto.Operator == TagOperator.None)
            {
                ResponseHelper.ThrowError(string.Format("Request Content {0} is invalid.", "TagOperator"), HttpStatusCode.NotAcceptable);
            }
            // Names up to 200 characters pass; 201 characters is rejected.
            if (tagDto.TagName.Length > 200)
            {
                ResponseHelper.ThrowError(string.Format("Request Content {0} is invalid.", "TagName"), HttpStatusCode.NotAcceptable);
            }
        }
        private void ThrowIfDuplicateTag(string tagName, int tagId)
        {
            TagData tagData = new TagData();
            var userContext = _factory.GetUserContextProvider();
            // The comparison uses string.Equals, which is ordinal and case-sensitive, so "Finance"
            // and "finance" are not duplicates. Each call loads every tag of the tenant.
            if (tagData.GetTenantTags(userContext.CurrentTenant).Any(p => p.TagName.Equals(tagName) && p.TagId != tagId))
            {
                ResponseHelper.ThrowError(string.Format("Duplicate tag '{0}' found. Please create with different title.", tagName), HttpStatusCode.NotAcceptable);
            }
        }
        private void ThrowIfNoSearchTerms(List<SubQuestionDto> searchTerms)
        {
            if (searchTerms == null || searchTerms.Count == 0)
            {
                ResponseHelper.ThrowError(string.Format("Request Content {0} is invalid.", "Tag Search Term"), HttpStatusCode.NotAcceptable);
            }
        }

        private void WriteAuditEntry(Brabefen.ContentAnalysis.Common.Entities.TagInfo tagInfo, string entityType, string auditAction, Guid auditId)
        {
            // The whole TagInfo is serialized to JSON with Json.NET and stored as the only entry
            // of a dictionary keyed by the entity type. The entity type string is passed twice to
            // the audit service.
            var entityDataJson = JsonConvert.SerializeObject(tagInfo);
            var entityDataDictionary = new Dictionary<string, string> { { entityType, entityDataJson } };
            _auditService.WriteAuditEntry(entityDataDictionary, entityType, entityType, auditAction, auditId);
        }
    }
}
