using System.Linq;
using System.Net;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using ResultsService.Controllers;

namespace ResultsService.Helper
{
    public static class TagHelper
    {
        /// <summary>The tag of the caller's tenant, else 403 "Tag not found.".</summary>
        public static TagInfo CheckTag(int tagId, IUserContextProvider userContext)
        {
            var tag = new TagData().GetTenantTags(userContext.CurrentTenant).FirstOrDefault(t => t.TagId == tagId);
            if (tag == null)
            {
                ResponseHelper.ThrowError("Tag not found.", HttpStatusCode.Forbidden);
            }
            return tag;
        }

        public static TagInfo CheckTag(int tagId, ICoreServiceFactory factory)
        {
            return CheckTag(tagId, factory.GetUserContextProvider());
        }
    }
}
